/*
 * Names why a live data log was backed up, with one slot each for a configuration change, a
 * critical error and a version change.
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
    /// <summary>
    /// All three slots are optional and nothing here requires exactly one to be set, so any number
    /// of them may be null.
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class LiveDataLogBackupReason : BaseModel
    {
        [JsonProperty("ConfigChanged", Required = Required.Default)]
        public ConfigChangeReason ConfigChanged { get; set; }
        [JsonProperty("CriticalErrorOccurred", Required = Required.Default)]
        public Error CriticalErrorOccurred { get; set; }
        [JsonProperty("VersionChanged", Required = Required.Default)]
        public VersionChange VersionChanged { get; set; }
    }
}
