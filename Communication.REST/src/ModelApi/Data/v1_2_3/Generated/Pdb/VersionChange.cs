/*
 * Records a version change as old and new version strings, used by
 * LiveDataLogBackupReason.VersionChanged.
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
    internal class VersionChange : BaseModel
    {
        /// <summary>
        /// Both strings are optional, read as null when absent, and are not parsed or compared
        /// here.
        /// </summary>
        [JsonProperty("OldVersion", Required = Required.Default)]
        public string OldVersion { get; set; }
        [JsonProperty("NewVersion", Required = Required.Default)]
        public string NewVersion { get; set; }
    }
}
