namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb
{
    // source: /facility/v1.1.2/Pdb/UI_Base.PDB.swagger.json

    using Newtonsoft.Json;

    /// <summary>
    /// Represents a language on the UI, including a language code and a country code (following the CLDR).
    /// The language code consists of two lowercase letters (according to ISO 639-1).
    /// The country code consists of two uppercase letters (according to ISO 3166-1).
    /// An example is: en_US
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class Language : BaseModel
    {
        /// <summary>
        /// The language code consists of two lowercase letters (according to ISO 639-1).
        /// The country code consists of two uppercase letters (according to ISO 3166-1).
        /// An example is: en_US
        /// </summary>
        [JsonProperty("LanguageCode")]
        public LanguageTypeUI LanguageCode { get; set; }
    }
}
