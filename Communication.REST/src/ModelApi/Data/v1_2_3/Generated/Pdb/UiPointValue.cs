/*
 * One X/Y point of a UiPointValues set, with both coordinates doubles and both required.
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
    /// Derives from UiValue, so each point also carries Editable, FullName and Type and needs
    /// "_Type" "UiPointValue".
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UiPointValue : UiValue
    {
        [JsonProperty("X", Required = Required.Always)]
        public double X { get; set; }
        [JsonProperty("Y", Required = Required.Always)]
        public double Y { get; set; }
    }
}
