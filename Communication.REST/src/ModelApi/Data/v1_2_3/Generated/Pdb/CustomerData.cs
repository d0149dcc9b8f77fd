/*
 * Wraps one customer identifier for FileExportMetaData and is read through BaseModelJsonConverter.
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
    internal class CustomerData : BaseModel
    {
        /// <summary>
        /// Required.Always makes deserialization throw if "CustomerId" is missing or null.
        /// </summary>
        [JsonProperty("CustomerId", Required = Required.Always)]
        public string CustomerId { get; set; }
    }
}
