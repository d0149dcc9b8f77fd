namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb
{
    // source: /facility/v1.1.2/Pdb/UI_Base.PDB.swagger.json

    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// Represents information about a file on the UI.
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class FileInfo : BaseModel
    {
        /// <summary>
        /// Name of the file
        /// </summary>
        [JsonProperty("FileName")]
        public string FileName { get; set; }

        /// <summary>
        /// Absolute file path (file path without UI root path)
        /// </summary>
        [JsonProperty("AbsoluteFilePath")]
        public string AbsoluteFilePath { get; set; }

        /// <summary>
        /// Relative file path (file path from UI root path)
        /// </summary>
        [JsonProperty("RelativeFilePath")]
        public string RelativeFilePath { get; set; }

        /// <summary>
        /// Suffix of the file (e.g. .mp4)
        /// </summary>
        [JsonProperty("FileSuffix")]
        public string FileSuffix { get; set; }

        /// <summary>
        /// File size of the file without content (0 for directories)
        /// </summary>
        [JsonProperty("FileSize")]
        public UInt32 FileSize { get; set; }        
    }

}
