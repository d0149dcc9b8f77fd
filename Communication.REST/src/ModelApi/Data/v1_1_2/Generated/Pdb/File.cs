namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb
{
    // source: /facility/v1.1.2/Pdb/UI_Base.PDB.swagger.json

    using Newtonsoft.Json;

    /// <summary>
    /// Represents a file on the UI, including file info (e.g. size, file path) and content (byte content or list of lines).
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class File : BaseModel
    {
        /// <summary>
        /// FileInfo is itself a BaseModel, so the nested object needs its own "_Type".
        /// </summary>
        [JsonProperty("FileInfo")]
        public FileInfo FileInfo { get; set; }

        [JsonProperty("FileContent")]
        public string FileContent { get; set; }

        /// <summary>
        /// With no enum converter, this is written as its numeric value.
        /// </summary>
        [JsonProperty("FileContentFormat")]
        public FileContentFormat FileContentFormat { get; set; }
    }
}
