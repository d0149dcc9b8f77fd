/*
 * Adds an editability flag and a full name to UiBase, and the point and schedule value types
 * derive from it.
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
    internal class UiValue : UiBase
    {
        /// <summary>
        /// Not required, so a missing value reads as false.
        /// </summary>
        [JsonProperty("Editable")]
        public bool Editable { get; set; }
        [JsonProperty("FullName", NullValueHandling = NullValueHandling.Ignore)]
        public string FullName { get; set; }
    }
}
