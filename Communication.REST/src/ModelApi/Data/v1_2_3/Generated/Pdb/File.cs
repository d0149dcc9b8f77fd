/*
 * Bundles one file's FileInfo metadata with its content, held as a string, and a FileContentFormat
 * value.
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
    /// <summary>
    /// Shares its name with System.IO.File, and inside this namespace the local class wins over a
    /// using import.
    /// </summary>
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
