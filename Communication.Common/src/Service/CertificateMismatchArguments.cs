using Communication.Common.Caching;

namespace Communication.Common.Service
{
    /// <summary>
    /// Describes a paired device whose certificate no longer matches the stored pairing.
    /// </summary>
    public class CertificateMismatchArguments
    {
        public string ConnectionId { get; init; }
        public string DeviceId { get; init; }
        public CacheKey CacheKey { get; init; }
        public string ConnectionString { get; init; }

        /// <summary>
        /// When the device was paired; null or default when unknown.
        /// </summary>
        public DateTime? PairingTimestamp { get; init; }
    }
}
