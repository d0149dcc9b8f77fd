/*
 * Identifies an error by origin, group and number. With no Equals override, two keys with equal
 * fields still compare unequal by reference.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorKey : BaseModel
    {
        [JsonProperty("ErrorOrigin")]
        public string ErrorOrigin { get; set; }

        [JsonProperty("ErrorGroup")]
        public ErrorGroup ErrorGroup { get; set; }

        [JsonProperty("ErrorId")]
        public int ErrorId { get; set; }
    }
}
