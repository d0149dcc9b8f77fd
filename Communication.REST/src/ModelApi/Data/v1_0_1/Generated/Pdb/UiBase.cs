/*
 * Its Type property hides the inherited class-name Type and maps to JSON "Type", not "_Type".
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UiBase : BaseModel
    {
        [JsonProperty("Type")]
        public string Type { get; set; }
    }
}
