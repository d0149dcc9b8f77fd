/*
 * Describes one error by its key, solved and acknowledged flags, severity, timestamp and text.
 * ErrorList, ErrorHistoryEntry and LiveDataLogBackupReason all reuse it.
 */
using Newtonsoft.Json;
using System;
using int32_t = global::System.Int32;
using int8_t = global::System.SByte;
using int16_t = global::System.Int16;
using int64_t = global::System.Int64;
using Int32 = global::System.Int32;

#pragma warning disable 1591

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb
{
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class Error : BaseModel
    {
        /// <summary>
        /// This is a nested object, so its JSON needs its own "_Type" of "ErrorKey" to pass
        /// BaseModelJsonConverter.
        /// </summary>
        [JsonProperty("ErrorKey")]
        public ErrorKey ErrorKey { get; set; }
        [JsonProperty("IsSolved")]
        public bool IsSolved { get; set; }
        [JsonProperty("IsAcknowledged")]
        public bool IsAcknowledged { get; set; }
        [JsonProperty("ErrorSeverity")]
        public ErrorSeverity ErrorSeverity { get; set; }
        /// <summary>
        /// A raw unsigned 64-bit value, with no unit or epoch applied here.
        /// </summary>
        [JsonProperty("TimeStamp")]
        public ulong TimeStamp { get; set; }
        [JsonProperty("ErrorDescription")]
        public string ErrorDescription { get; set; }
    }
}
