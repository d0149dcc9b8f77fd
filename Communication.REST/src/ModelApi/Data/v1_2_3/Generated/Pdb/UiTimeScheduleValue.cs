/*
 * Carries a UiTimeSchedule as a UI value. The converter has no "UiTimeScheduleValue" case, so that
 * "_Type" is read as SimpleBaseModelJsonDto.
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
    internal class UiTimeScheduleValue : UiValue
    {
        [JsonProperty("Value")]
        public UiTimeSchedule Value { get; set; }
    }
}
