/*
 * Lists the time frames of a schedule; when read, the collection must be present and non-null, but
 * an empty array passes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class TimeSchedule : BaseModel
    {
        [JsonProperty("TimeFrames", Required = Required.Always)]
        public ICollection<TimeFrame> TimeFrames { get; set; }
    }
}
