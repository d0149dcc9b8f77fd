using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using log4net;

namespace Communication.REST.Security
{
    /// <summary>
    /// Server certificate check of the REST and WebSocket connections of one session.
    /// </summary>
    internal interface IRemoteCertificateValidator
    {
        /// <summary>
        /// Raised when a server presents another certificate than the pinned one.
        /// </summary>
        event EventHandler OnCertificateError;

        /// <summary>
        /// Pins the certificate the server must present; null accepts any certificate (before pairing).
        /// </summary>
        void SetTrustedCertificate(X509Certificate2 certificate);

        bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    }

    /// <summary>
    /// Certificate pinning: the controllers present self-signed certificates, so the chain and name
    /// are not checked; instead the certificate captured at pairing must be presented byte for byte.
    /// </summary>
    internal sealed class RemoteCertificateValidator : IRemoteCertificateValidator
    {
        private readonly ILog _logger;
        private byte[] _trustedCertificateData;

        public RemoteCertificateValidator(ILog logger)
        {
            _logger = logger;
        }

        public event EventHandler OnCertificateError;

        public void SetTrustedCertificate(X509Certificate2 certificate)
        {
            // The bytes are kept, so the caller may dispose its certificate object.
            _trustedCertificateData = certificate?.RawData;
        }

        public bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            byte[] trustedData = _trustedCertificateData;
            if (trustedData == null)
            {
                return true;
            }

            if (certificate != null && certificate.GetRawCertData().AsSpan().SequenceEqual(trustedData))
            {
                return true;
            }

            _logger?.Error($"[{nameof(RemoteCertificateValidator)}.{nameof(ServerCertificateValidationCallback)}] Server certificate '{certificate?.Subject}' does not match the pinned certificate.");
            OnCertificateError?.Invoke(this, EventArgs.Empty);

            return false;
        }
    }
}
