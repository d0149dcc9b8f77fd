/*
 * Adds an Editable flag to UiBase; the flag is false when JSON does not set it.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UiValue : UiBase
    {
        [JsonProperty("Editable")]
        public bool Editable { get; set; }
    }
}
