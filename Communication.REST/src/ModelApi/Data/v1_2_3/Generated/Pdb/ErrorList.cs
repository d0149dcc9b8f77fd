/*
 * Wraps a set of Error objects for transfer.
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
    internal class ErrorList : BaseModel
    {
        /// <summary>
        /// An absent "Errors" leaves this null and an empty array gives an empty collection. Each
        /// element must carry "_Type" "Error".
        /// </summary>
        [JsonProperty("Errors")]
        public ICollection<Error> Errors { get; set; }
    }
}
