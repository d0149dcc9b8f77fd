/*
 * Bundles a file's metadata with its content, held as a string, and a format value; FileInfo is a
 * nested model object that needs its own "_Type".
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class File : BaseModel
    {
        [JsonProperty("FileInfo")]
        public FileInfo FileInfo { get; set; }

        [JsonProperty("FileContent")]
        public string FileContent { get; set; }
        
        [JsonProperty("FileContentFormat")]
        public FileContentFormat FileContentFormat { get; set; }
    }
}
