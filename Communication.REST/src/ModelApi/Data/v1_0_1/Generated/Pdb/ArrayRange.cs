/*
 * Holds an unsigned Begin and End pair; nothing here requires Begin to be at or below End, and
 * negative JSON numbers fail conversion.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ArrayRange : BaseModel
    {
        [JsonProperty("Begin")]
        public uint Begin { get; set; }

        [JsonProperty("End")]
        public uint End { get; set; }
    }
}
