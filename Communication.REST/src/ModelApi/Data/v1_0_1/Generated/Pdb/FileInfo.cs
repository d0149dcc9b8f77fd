/*
 * Describes a file by name, absolute and relative path, suffix and size; nothing here checks that
 * the two paths agree.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class FileInfo : BaseModel
    {
        [JsonProperty("FileName")]
        public string FileName { get; set; }
        
        [JsonProperty("AbsoluteFilePath")]
        public string AbsoluteFilePath { get; set; }
        
        [JsonProperty("RelativeFilePath")]
        public string RelativeFilePath { get; set; }
        
        [JsonProperty("FileSuffix")]
        public string FileSuffix { get; set; }
        
        /// <summary>
        /// Unsigned 32-bit, so the largest size is 4294967295 bytes, and negative values fail
        /// conversion.
        /// </summary>
        [JsonProperty("FileSize")]
        public uint FileSize { get; set; }
    }
}
