/*
 * When read through the converter, its "Ui"-prefixed "_Type" yields a raw-JSON
 * SimpleBaseModelJsonDto instead of this class.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UiTimeScheduleValue : UiValue
    {
        [JsonProperty("Value")]
        public TimeSchedule Value { get; set; }
    }
}
