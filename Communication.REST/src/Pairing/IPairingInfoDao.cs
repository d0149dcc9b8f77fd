/*
 * Stores pairing data for each combination of facilityId and deviceId: an API key, a server
 * certificate and the pairing time. The store is disposable.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Communication.REST.Pairing
{
    internal interface IPairingInfoDao : IDisposable
    {
        /// <summary>
        /// The bool return reports whether an entry exists for the given facilityId and deviceId.
        /// </summary>
        bool TryGetPairingInfo(long facilityId, string deviceId, out string apiKey, out X509Certificate2 serverCert, out DateTime pairingTimestamp);
        void SavePairingInfo(long facilityId, string deviceId, string apiKey, X509Certificate2 serverCert, DateTime pairingTimestamp);
        void DeletePairingInfo(long facilityId, string deviceId);
    }
}
