/*
 * Extends FileExportMetaData with the details of a live data log export. These are the version,
 * the log entry timestamp type and format, start and stop timestamps, a backup flag with an
 * optional reason, and a key mapping.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using int32_t = global::System.Int32;
using int8_t = global::System.SByte;
using int16_t = global::System.Int16;
using int64_t = global::System.Int64;
using Int32 = global::System.Int32;

#pragma warning disable 1591

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb
{
    /// <summary>
    /// Inherits ExportTimeStamp as required, so a payload needs ExportTimeStamp, StartTimeStamp,
    /// StopTimeStamp and Backup. All other members may be absent.
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class LiveDataLogMetaData : FileExportMetaData
    {
        [JsonProperty("Version", Required = Required.Default)]
        public string Version { get; set; }
        [JsonProperty("LogEntryTimestampType", Required = Required.Default)]
        public string LogEntryTimestampType { get; set; }
        [JsonProperty("LogEntryTimestampFormat", Required = Required.Default)]
        public string LogEntryTimestampFormat { get; set; }
        /// <summary>
        /// Start and stop stay strings, and nothing here parses them or checks their order.
        /// </summary>
        [JsonProperty("StartTimeStamp", Required = Required.Always)]
        public string StartTimeStamp { get; set; }
        [JsonProperty("StopTimeStamp", Required = Required.Always)]
        public string StopTimeStamp { get; set; }
        [JsonProperty("Backup", Required = Required.Always)]
        public bool Backup { get; set; }
        [JsonProperty("BackupReason", Required = Required.Default)]
        public LiveDataLogBackupReason BackupReason { get; set; }
        [JsonProperty("KeyMapping", Required = Required.Default)]
        public ICollection<LiveDataLogKeyMappingItem> KeyMapping { get; set; }
    }
}
