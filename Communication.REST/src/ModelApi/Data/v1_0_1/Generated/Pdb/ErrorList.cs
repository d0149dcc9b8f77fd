/*
 * Wraps a collection of Error objects, each read separately through the model converter using its
 * own "_Type".
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorList : BaseModel
    {
        [JsonProperty("Errors")]
        public System.Collections.Generic.ICollection<Error> Errors { get; set; }
    }
}
