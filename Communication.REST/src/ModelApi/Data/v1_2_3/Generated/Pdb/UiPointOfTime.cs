/*
 * Marks a weekly moment by hour, minute and weekday, used as the start and stop of UiTimeFrame.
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
    internal class UiPointOfTime : BaseModel
    {
        /// <summary>
        /// Plain Int32 values that are required but not range-checked here, so an hour of 25 is
        /// read as is.
        /// </summary>
        [JsonProperty("Hour", Required = Newtonsoft.Json.Required.Always)]
        public Int32 Hour { get; set; }
        [JsonProperty("Min", Required = Newtonsoft.Json.Required.Always)]
        public Int32 Min { get; set; }
        [JsonProperty("WDay", Required = Newtonsoft.Json.Required.Always)]
        public Weekdays WDay { get; set; }
    }
}
