/*
 * Wraps a single language code value so it can travel as a typed model object.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class Language : BaseModel
    {
        [JsonProperty("LanguageCode")]
        public LanguageTypeUI LanguageCode { get; set; }
    }
}
