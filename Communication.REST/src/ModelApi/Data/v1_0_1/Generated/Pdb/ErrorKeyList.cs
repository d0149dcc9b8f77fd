/*
 * Wraps a collection of ErrorKey objects; each element is read through the model converter and
 * needs its own "_Type".
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorKeyList : BaseModel
    {
        [JsonProperty("ErrorKeys")]
        public System.Collections.Generic.ICollection<ErrorKey> ErrorKeys { get; set; }
    }
}
