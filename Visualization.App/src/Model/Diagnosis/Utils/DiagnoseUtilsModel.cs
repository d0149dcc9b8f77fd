using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Logging;

namespace Visualization.App.Model.Diagnosis.Utils
{
    /// <summary>
    /// This class holds all operation and data model associated to the DiagnoseUtils feature.
    /// </summary>
    public class DiagnoseUtilsModel : IDiagnoseUtilsModel
    {

        private const string CALL_DEFAULT_BROWSER_CMD = "rundll32.exe";

        #region Public Methods
        /// <summary>
        /// Starts a instance of the systems default browser which opens the URL to the Diag interface of the LPM.
        /// </summary>
        /// <param name="webInterface">The URL to the LPM</param>
        public void StartDefaultBrowser([NotNull] Uri webInterface)
        {
            string commandArgument = $"url.dll,FileProtocolHandler {webInterface}/sdm";

            ExecuteCmdCommand($"{Environment.SystemDirectory}{Path.DirectorySeparatorChar}{CALL_DEFAULT_BROWSER_CMD}",
                              commandArgument);
        }

        /// <summary>
        /// Opens the FTP client (FileZilla).
        /// Opening a dialog to choose the network path where the FileZilla should connect to. Additionally the transferring folder
        /// on the active computer (the computer with the FTP Server that submits its folder) is set.
        /// The FileZilla client and send and receive data from the destination computer's ftp server.
        /// </summary>
        /// <param name="pathToFilezilla">Path where FileZilla is located.</param>
        /// <param name="targetFtpServer">The FTP server which should be contacted, e.g. "10.0.0.199" for a specific device in the network.</param>
        public void StartFTPClient(string pathToFilezilla, string targetFtpServer, string localPath = null)
        {
            if (pathToFilezilla == null)
            {
                throw new ArgumentNullException("pathToFilezilla");
            }

            if (targetFtpServer == null)
            {
                throw new ArgumentNullException("targetFtpServer");
            }

            // A missing executable throws FileNotFoundException instead of starting a process.
            if (File.Exists(pathToFilezilla))
            {
                var argBuilder = new StringBuilder();
                // "-l ask" is placed before the server URL; the local folder is only added when it
                // exists.
                argBuilder.Append($"-l ask ftp://{targetFtpServer}/");
                if (localPath != null && Directory.Exists(localPath))
                {
                    argBuilder.Append(" -a ");
                    argBuilder.Append(EscapeArgument(localPath));
                }

                ExecuteCmdCommand(pathToFilezilla, argBuilder.ToString());
            }
            else
            {
                throw new FileNotFoundException("File " + pathToFilezilla + "does not exist!");
            }
        }

        /// <summary>
        /// Starts the VNC viewer (TightVNC or RealVNC).
        /// Beware: There are bugs in the used VNC Viewers for OS Windows 7! When starting starting the program sometimes the
        /// last connection data will be used and the call will be denied with an error message.
        /// </summary>
        /// <param name="pathToVnc">Path where to locate the VNC client.</param>
        /// <param name="host">The target host.</param>
        public void StartVNCViewer(string pathToVnc, string host)
        {
            if (host == null)
                throw new ArgumentNullException("host");

            if (pathToVnc == null)
            {
                throw new ArgumentNullException("pathToVnc");
            }

            // Error behavior for not existing VNC path
            if (File.Exists(pathToVnc) == false)
            {
                throw new FileNotFoundException("File " + pathToVnc + "does not exist!");
            }

            //Start VNC with full color
            string command = pathToVnc;
            string arguments;
            // FullColour is only passed to RealVNC; an unknown viewer type gets the plain host
            // argument, like TightVNC.
            if (DetectVncViewerType(pathToVnc) == VncViewerType.RealVNC)
            {
                //RealVNC
                arguments = " -FullColour " + host;
            }
            else
            {
                //TightVNC
                arguments = host;
            }

            ExecuteCmdCommand(command, arguments);
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Escapes the arguments to be read with the upcoming call.
        /// </summary>
        /// <param name="arg">The argument, which needs to escape</param>
        /// <returns>The escaped argument</returns>
        private static string EscapeArgument(string arg)
        {
            // Wraps every path segment after a slash in quotes, e.g. C:/a b/c becomes C:/"a
            // b"/"c"; backslash-separated paths stay unchanged.
            arg = Regex.Replace(arg, "/([^/]+)", "/\"$1\"");

            return arg;
        }

        /// <summary>
        /// Executes the cmd command.
        /// </summary>
        /// <param name="command">The command, which should be executed.</param>
        /// <param name="arguments">The arguments for the command.</param>
        private void ExecuteCmdCommand(string command, string arguments)
        {
            //The external execution is done on a different task
            Task.Run(
                () =>
                {
                    using (var cmdExe = new Process())
                    {
                        var startInfo = new ProcessStartInfo
                        {
                            WindowStyle = ProcessWindowStyle.Maximized,
                            FileName = command,
                            Arguments = arguments,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                        };

                        // Read output and error not redirected at the moment for logging.
                        cmdExe.StartInfo = startInfo;
                        Logger.Default().Info($"[{nameof(DiagnoseUtilsModel)}.{nameof(ExecuteCmdCommand)}] starting {command} with arguments {arguments}");
                        // Output is redirected but never read; the process is only started, and
                        // disposing the Process object does not end it.
                        var retVal = cmdExe.Start();
                        Logger.Default().Info($"[{nameof(DiagnoseUtilsModel)}.{nameof(ExecuteCmdCommand)}] {command} with arguments {arguments} returned {retVal}");
                    }
                });
        }

        // Detection via DLL version info. See https://msdn.microsoft.com/de-de/library/system.diagnostics.fileversioninfo(v=vs.110).aspx
        private VncViewerType DetectVncViewerType(string vncExePath)
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(vncExePath);
                var companyName = versionInfo.CompanyName ?? string.Empty;
                var productName = versionInfo.ProductName ?? string.Empty;
                var description = versionInfo.FileDescription ?? string.Empty;
                //Detection of RealVNC program
                if (ContainsAny("RealVNC", companyName, productName, description))
                {
                    return VncViewerType.RealVNC;
                }
                //Detection of TightVNC program
                if (ContainsAny("TightVNC", companyName, productName, description))
                {
                    return VncViewerType.TightVNC;
                }
                return VncViewerType.Unknown;
            }
            catch (Exception ex)
            {
                Logger.Default().Warn($"[{nameof(DetectVncViewerType)}] " + ex.Message);
                return VncViewerType.Unknown;
            }
        }

        /// <summary>
        /// Compare strings ignoring case + space characters.
        /// </summary>
        /// <param name="searchString">Search value, might contains more characters than the candidates (see example).</param>
        /// <example><c>ContainsAny("Real VNC", "RealVNC Ltd") == true</c></example>
        private static bool ContainsAny(string searchString, params string[] candidates)
        {
            // Band-aid to search value with more chars than candidate.
            searchString = searchString.Replace(" ", string.Empty);

            foreach (string candidate in candidates)
            {
                // Band-aid for removing spaces inside: "RealVNC Ltd" == "RealVNC"
                string noSpaceCandidate = candidate.Replace(" ", string.Empty);

                // Matching ignores case and spaces on both sides, e.g. "Real VNC" matches "realvnc
                // ltd".
                if (noSpaceCandidate.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private enum VncViewerType
        {
            Unknown,
            RealVNC,
            TightVNC
        }
        #endregion Private Methods
    }
}
