/*
 * Spans a start point and a stop point, both required and each read as a nested model object;
 * nothing here puts start before stop.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class TimeFrame : BaseModel
    {
        [JsonProperty("StartTime", Required = Required.Always)]
        public PointOfTime StartTime { get; set; }

        [JsonProperty("StopTime", Required = Required.Always)]
        public PointOfTime StopTime { get; set; }
    }
}
