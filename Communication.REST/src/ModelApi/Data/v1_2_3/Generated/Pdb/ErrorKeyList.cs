/*
 * Wraps a set of error keys for transfer.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using int32_t = global::System.Int32;
using int8_t = global::System.SByte;
using int16_t = global::System.Int16;
using int64_t = global::System.Int64;
using Int32 = global::System.Int32;

#pragma warning disable 1591

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb
{
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorKeyList : BaseModel
    {
        /// <summary>
        /// Newtonsoft fills this ICollection with a List, and each element must carry "_Type"
        /// "ErrorKey". An absent property leaves it null.
        /// </summary>
        [JsonProperty("ErrorKeys")]
        public ICollection<ErrorKey> ErrorKeys { get; set; }
    }
}
