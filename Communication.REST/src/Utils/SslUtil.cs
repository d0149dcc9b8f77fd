using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Communication.Common.Client;
using Communication.Common.Exceptions;
using Communication.REST.State;
using log4net;
using Logging;

namespace Communication.REST.Utils
{
    /// <summary>
    /// Utility class for SSL.
    /// </summary>
    internal static class SslUtil
    {
        #region Methods

        /// <summary>
        /// Retrieves the SSL certificate of a server.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="connectArguments">The connect arguments.</param>
        /// <param name="doAllowSslErrors">If true, <see cref="SslPolicyErrors"/> during certificate retrieval are ignored. Otherwise, the retrieval of the certificate fails.</param>
        /// <param name="logger">The logger.</param>
        /// <returns>Returns the SSL certificate if the handshake has been successful. Otherwise, null is returned.</returns>
        /// <exception cref="GetSslCertificateException">Getting the certificate failed.</exception>
        /// <exception cref="ArgumentNullException">Context is null. -or- Connect arguments is null.</exception>
        /// <exception cref="NotSupportedException">Connect argument type is unsupported.</exception>
        public static X509Certificate2 GetSslCertificate(Context context, ConnectArguments connectArguments, bool doAllowSslErrors = false, ILog logger = null)
        {
            ArgumentNullException.ThrowIfNull(context, nameof(context));
            ArgumentNullException.ThrowIfNull(connectArguments, nameof(connectArguments));

            string hostname;
            int port;
            // Training center devices are reached through the shared routing host, so the
            // certificate fetched there is the router's, not the one named in the connect
            // arguments.
            if (context.TrainingCenterBackend == TrainingCenterType.None)
            {
                switch (connectArguments)
                {
                    case HostnameEndPointConnectArguments hostnameConnectArguments:
                        hostname = hostnameConnectArguments.Hostname;
                        port = hostnameConnectArguments.Port;
                        break;

                    case IpEndPointConnectArguments ipConnectArguments:
                        hostname = ipConnectArguments.IpEndPoint.Address.ToString();
                        port = ipConnectArguments.IpEndPoint.Port;
                        break;

                    default:
                        // Only hostname and IP endpoint arguments carry a host and port to connect
                        // to; any other argument type is rejected here before a socket is opened.
                        throw new NotSupportedException("This method does not support connect arguments of the type '" + connectArguments.GetType().Name + "'");
                }
            }
            else
            {
                hostname = TrainingCenterUtil.GetTrainingCenterBackend(context.TrainingCenterBackend);
                port = TrainingCenterUtil.ROUTING_PORT;
            }

            return GetSslCertificate(hostname, port, doAllowSslErrors, logger);
        }

        /// <summary>
        /// Retrieves the SSL certificate of a server.
        /// </summary>
        /// <param name="hostname">The hostname.</param>
        /// <param name="port">The port.</param>
        /// <param name="doAllowSslErrors">If true, <see cref="SslPolicyErrors"/> during certificate retrieval are ignored. Otherwise, the retrieval of the certificate fails.</param>
        /// <param name="logger">The logger.</param>
        /// <returns>Returns the SSL certificate if the handshake has been successful. Otherwise, null is returned.</returns>
        /// <exception cref="GetSslCertificateException">Getting the certificate failed.</exception>
        public static X509Certificate2 GetSslCertificate(string hostname, int port, bool doAllowSslErrors = false, ILog logger = null)
        {
            logger ??= Logger.Default();

            try
            {
                using TcpClient tcpClient = new(hostname, port);
                using SslStream sslStream = new(tcpClient.GetStream(), false, (_, _, _, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None || doAllowSslErrors);
                // The hostname is sent as the target name; for an IP endpoint this is the address
                // string, which usually yields a name mismatch unless errors are allowed.
                sslStream.AuthenticateAsClient(hostname);

                if (sslStream.RemoteCertificate is X509Certificate2 certificate)
                {
                    return certificate;
                }

                // A completed handshake without an X509Certificate2 falls through and returns null
                // instead of throwing, matching the documented null return.
                logger.Error($"[{nameof(GetSslCertificate)}] Certificate not available for: {hostname}:{port}");
            }
            catch (Exception e)
            {
                logger.Error($"[{nameof(GetSslCertificate)}] Failed to fetch certificate for: {hostname}:{port}: {e.Message}", e);

                // The OS version is attached to the exception because handshake failures can
                // depend on the TLS support of the running Windows version.
                WindowsVersion windowsVersion = GetWindowsVersion();

                throw new GetSslCertificateException($"Failed to fetch certificate for: {hostname}:{port}", e, windowsVersion);
            }

            return null;
        }

        /// <summary>
        /// Gets the windows version, if there is one.
        /// </summary>
        /// <returns>Returns the windows version if there is one. Otherwise, <see cref="WindowsVersion.NONE"/>.</returns>
        private static WindowsVersion GetWindowsVersion()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return WindowsVersion.NONE;
            }

            Version version = Environment.OSVersion.Version;

            // Windows 11 also reports major version 10, so it maps to WINDOWS_10 here; unknown 6.x
            // minors and other majors give NONE.
            return version.Major switch
            {
                5 => version.Minor == 0 ? WindowsVersion.WINDOWS_XP_V1 : WindowsVersion.WINDOWS_XP_V2,
                6 => version.Minor switch
                {
                    0 => WindowsVersion.WINDOWS_VISTA,
                    1 => WindowsVersion.WINDOWS_7,
                    2 => WindowsVersion.WINDOWS_8,
                    3 => WindowsVersion.WINDOWS_8_1,
                    _ => WindowsVersion.NONE
                },
                10 => WindowsVersion.WINDOWS_10,
                _ => WindowsVersion.NONE
            };
        }

        #endregion
    }
}
