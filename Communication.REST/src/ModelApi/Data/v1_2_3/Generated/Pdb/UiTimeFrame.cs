/*
 * Spans a weekly interval from StartTime to StopTime, both UiPointOfTime objects. UiTimeSchedule
 * holds a set of them.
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
    internal class UiTimeFrame : BaseModel
    {
        /// <summary>
        /// Both ends are required, but their order is not checked here.
        /// </summary>
        [JsonProperty("StartTime", Required = Newtonsoft.Json.Required.Always)]
        public UiPointOfTime StartTime { get; set; }
        [JsonProperty("StopTime", Required = Newtonsoft.Json.Required.Always)]
        public UiPointOfTime StopTime { get; set; }
    }
}
