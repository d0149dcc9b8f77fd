/*
 * Describes a file by name, absolute and relative path, suffix and size, as embedded in File.
 */
using Newtonsoft.Json;
using System;
using int32_t = global::System.Int32;
using int8_t = global::System.SByte;
using int16_t = global::System.Int16;
using int64_t = global::System.Int64;
using Int32 = global::System.Int32;

#pragma warning disable 1591

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb
{
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class FileInfo : BaseModel
    {
        [JsonProperty("FileName")]
        public string FileName { get; set; }
        /// <summary>
        /// Both path forms are read as given, and nothing here checks that they point to the same
        /// file.
        /// </summary>
        [JsonProperty("AbsoluteFilePath")]
        public string AbsoluteFilePath { get; set; }
        [JsonProperty("RelativeFilePath")]
        public string RelativeFilePath { get; set; }
        [JsonProperty("FileSuffix")]
        public string FileSuffix { get; set; }
        /// <summary>
        /// Stored as uint, so sizes above 4,294,967,295 cannot be represented.
        /// </summary>
        [JsonProperty("FileSize")]
        public uint FileSize { get; set; }
    }
}
