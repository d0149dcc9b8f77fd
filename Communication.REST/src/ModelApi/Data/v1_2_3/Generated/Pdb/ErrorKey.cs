/*
 * Identifies an error by origin text, group and numeric id. Error holds one key, and ErrorKeyList
 * gathers several.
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
    internal class ErrorKey : BaseModel
    {
        [JsonProperty("ErrorOrigin")]
        public string ErrorOrigin { get; set; }
        [JsonProperty("ErrorGroup")]
        public ErrorGroup ErrorGroup { get; set; }
        /// <summary>
        /// Signed 32-bit, so a JSON value outside the int range fails to convert.
        /// </summary>
        [JsonProperty("ErrorId")]
        public Int32 ErrorId { get; set; }
    }
}
