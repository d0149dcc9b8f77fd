/*
 * A weekly time point made of hour, minute and weekday, all required. Hour and Min are plain ints
 * with no range check here, so 25 or -1 is accepted.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class PointOfTime : BaseModel
    {
        [JsonProperty("Hour", Required = Required.Always)]
        public int Hour { get; set; }

        [JsonProperty("Min", Required = Required.Always)]
        public int Min { get; set; }

        [JsonProperty("WDay", Required = Required.Always)]
        public Weekdays WDay { get; set; }
    }
}
