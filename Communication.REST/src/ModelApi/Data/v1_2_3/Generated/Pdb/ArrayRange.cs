/*
 * Holds a span as two unsigned bounds, read through BaseModelJsonConverter, which needs "_Type"
 * set to "ArrayRange".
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
    internal class ArrayRange : BaseModel
    {
        /// <summary>
        /// Both bounds are uint, so a negative JSON number fails to convert.
        /// </summary>
        [JsonProperty("Begin")]
        public uint Begin { get; set; }
        [JsonProperty("End")]
        public uint End { get; set; }
    }
}
