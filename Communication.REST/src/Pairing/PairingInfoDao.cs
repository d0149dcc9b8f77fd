using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Communication.Common.Caching;
using LiteDB;

namespace Communication.REST.Pairing
{
    /// <summary>
    /// Pairing records (API key and pinned server certificate per facility and device) kept in a
    /// LiteDB file in the user's application data folder, shared between the app's processes.
    /// A read-only instance on a missing file finds nothing instead of creating the file.
    /// </summary>
    internal sealed class PairingInfoDao : IPairingInfoDao
    {
        private const string COLLECTION_NAME = "Pairings";

        private readonly LiteDatabase _database;
        private readonly ILiteCollection<PairingInfo> _pairings;

        public PairingInfoDao(bool readOnly)
        {
            string databaseFile = DatabaseFile;
            if (readOnly && !File.Exists(databaseFile))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(databaseFile)!);
            _database = new LiteDatabase(new ConnectionString
            {
                Filename = databaseFile,
                Connection = ConnectionType.Shared,
                ReadOnly = readOnly
            });
            _pairings = _database.GetCollection<PairingInfo>(COLLECTION_NAME);
        }

        /// <summary>
        /// The database file; a test points it elsewhere.
        /// </summary>
        internal static string DatabaseFile { get; set; } = Path.Combine(CacheDirectoryUtil.AppDataDir, "Pairing", "pairing.db");

        public bool TryGetPairingInfo(long facilityId, string deviceId, out string apiKey, out X509Certificate2 serverCert, out DateTime pairingTimestamp)
        {
            PairingInfo info = _pairings?.FindById(GetId(facilityId, deviceId));
            apiKey = info?.ApiKey;
            serverCert = info?.Certificate == null ? null : X509CertificateLoader.LoadCertificate(info.Certificate);
            pairingTimestamp = info?.PairingTimestamp ?? default;

            return info != null;
        }

        public void SavePairingInfo(long facilityId, string deviceId, string apiKey, X509Certificate2 serverCert, DateTime pairingTimestamp)
        {
            _pairings.Upsert(new PairingInfo
            {
                Id = GetId(facilityId, deviceId),
                ApiKey = apiKey,
                Certificate = serverCert?.RawData,
                PairingTimestamp = pairingTimestamp
            });
        }

        public void DeletePairingInfo(long facilityId, string deviceId)
        {
            _pairings?.Delete(GetId(facilityId, deviceId));
        }

        public void Dispose()
        {
            _database?.Dispose();
        }

        private static string GetId(long facilityId, string deviceId)
        {
            return $"{facilityId}/{deviceId}";
        }

        /// <summary>
        /// One stored pairing.
        /// </summary>
        private sealed class PairingInfo
        {
            public string Id { get; set; }

            public string ApiKey { get; set; }

            public byte[] Certificate { get; set; }

            public DateTime PairingTimestamp { get; set; }
        }
    }
}
