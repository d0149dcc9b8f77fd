#region Usings

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Communication.Connection;
using Logging;
using Plugin.OPC.Server.Configuration;

#endregion

namespace Plugin.OPC.Server.Util
{
    public static class OpcPathUtil
    {
        #region Constants

        private const string MANUFACTUR_OR_BOILER_ID_FORMAT = "{0:000000000}";

        /// <summary>
        /// Use this to build the direct path to static node values of a specific machine connection.
        ///
        /// [EXAMPLE]
        /// If the connection nodes path is: 
        /// "OpcNodeName"
        ///
        /// Then you can construct the static values path -> "OpcNodeName/staticValues"
        /// </summary>
        public const string SERVER_URL_PATH_STATIC_VALUES = "staticValues";

        #endregion


        #region Methods

        public static string GetBaseUrl(OpcServerAddressSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            // Spaces are removed, and characters that are invalid in paths or file names, as well
            // as ':', become '_'. Since '/' is one of these, a multi-segment suffix collapses into
            // one segment.
            string urlSuffix = FixInvalidCharacters(settings.UrlSuffix, false, 50);

            var url = $"opc.tcp://localhost:{settings.ServerPort}/{urlSuffix}";
            if (urlSuffix.Length > 0 && !url.EndsWith("/", StringComparison.Ordinal))
                url += "/";

            return url;
        }

        /// <summary>
        /// Returns the default path for the OPC UA client connect to a specific connection node.
        /// This str is the concatenation of the OPC server base URL and, based on the passed connection, the connection node's name.
        /// 
        /// [Example]
        /// Let the plugin define the base URL: "opc.tcp://localhost:4840/server/".
        /// If we request the URL to the boiler with manufacturer number 3470001,
        /// this user will connect to the following URL:
        /// "opc.tcp://localhost:4840/server/003470001/"
        /// </summary>
        /// <param name="settings">OPC UA plugin server settings.</param>
        /// <param name="connection">Represents the connection that the requested path should refer to.</param>
        /// <param name="doAddStaticNodesPath">(Default = false) if true -> add postfix of static nodes path to result.</param>
        /// <returns></returns>
        public static string GetDefaultConnectionUrl(OpcServerAddressSettings settings, IBoilerConnection connection, bool doAddStaticNodesPath = false)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            string connNodeName = GetConnectionNodeName(connection);
            return GetConnectionUrl(settings, connNodeName, doAddStaticNodesPath);
        }


        internal static string GetConnectionUrl(OpcServerAddressSettings settings, string connNodeName, bool doAddStaticNodesPath = false)
        {
            if (connNodeName == null) throw new ArgumentNullException(nameof(connNodeName));

            var br = new StringBuilder();
            string baseUrl = GetBaseUrl(settings);
            
            br.Append(baseUrl);
            br.Append(FixInvalidCharacters(connNodeName));

            // This checks the raw name, but sanitizing has already turned any '/' into '_'. A name
            // ending in '/' would therefore get no trailing slash.
            if (!connNodeName.EndsWith("/", StringComparison.Ordinal))
                br.Append("/");

            if (doAddStaticNodesPath)
            {
                br.Append(SERVER_URL_PATH_STATIC_VALUES);
                br.Append("/");
            }

            return br.ToString();
        }

        /// <summary>
        /// Removes invalid characters for path and file names from the
        /// passed str and returns it.
        /// </summary>
        /// <param name="path">Arbitrary str.</param>
        /// <param name="allowWhiteSpace">(Default = false). If false, all spaces are removed from the str.</param>
        /// <param name="maxLength">(Default = 50). Maximum length of the cleaned str. If str exceeds this value,
        /// it is shortened to this number of characters.</param>
        internal static string FixInvalidCharacters(string path, bool allowWhiteSpace = false, int maxLength = 50)
        {
            if (path == null)
                return string.Empty;

            // The set is built from the current platform's invalid characters, so the result can
            // differ between operating systems.
            char[] illegal = Path.GetInvalidPathChars().Union(Path.GetInvalidFileNameChars()).Union(new[] { ':' }).ToArray();

            foreach (char c in illegal)
            {
                path = path.Replace(c, '_');
            }

            if (!allowWhiteSpace)
            {
                path = path.Replace(" ", "");
            }

            // The string is cut after replacing characters, so the limit applies to the cleaned
            // text. Example: 60 characters become the first 50.
            return new string(path.Take(maxLength).ToArray());
        }

        /// <summary>
        /// Returns the connection node's name based on the passed connection.
        /// All characters in the returned string are meant to be URL compatible.
        /// </summary>
        /// <param name="connection">Represents the connection that the requested NodeId should refer to.</param>
        /// <param name="counter">(Default = null) If an additional counter is passed it is appended to the default name with the format → "{default name} ({counter})"</param>
        internal static string GetConnectionNodeName(IBoilerConnection connection, int? counter = null)
        {
            ConnectionInfo info = connection.ConnectionInfo;
            // The manufacturer ID wins when it is positive; otherwise the boiler ID is used. If
            // both are non-positive, the value 0 is logged and used, so such connections share the
            // base name 000000000.
            long nodeId = info.ManufacturerId > 0 ? info.ManufacturerId : info.BoilerId;
            if (nodeId <= 0)
            {
                Logger.Default().Error($"[{nameof(OpcPathUtil)}.{nameof(GetConnectionNodeName)}] Invalid IDs! {nameof(info.ManufacturerId)}={info.ManufacturerId}, {nameof(info.BoilerId)}={info.BoilerId}");
                nodeId = 0;
            }

            // The ID is padded to nine digits; 3470001 becomes "003470001". Longer IDs are not
            // cut.
            var strId = string.Format(CultureInfo.InvariantCulture, MANUFACTUR_OR_BOILER_ID_FORMAT, nodeId);
            if (counter != null)
                strId = $"{strId} ({counter.Value})";

            return FixInvalidCharacters(strId, true);
        }

        #endregion
    }
}
