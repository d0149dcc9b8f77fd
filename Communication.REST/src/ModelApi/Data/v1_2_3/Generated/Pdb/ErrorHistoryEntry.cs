/*
 * Records one step in the error history: when it happened, the event kind and the affected Error.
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
    internal class ErrorHistoryEntry : BaseModel
    {
        /// <summary>
        /// Kept apart from Error.TimeStamp, and both are raw ulong values with no conversion here.
        /// </summary>
        [JsonProperty("TimeStamp")]
        public ulong TimeStamp { get; set; }
        [JsonProperty("ErrorEvent")]
        public ErrorEvent ErrorEvent { get; set; }
        [JsonProperty("Error")]
        public Error Error { get; set; }
    }
}
