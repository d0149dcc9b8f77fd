/*
 * Holds metadata written alongside an exported file: a required export timestamp plus optional
 * job, customer, facility and BelsaviaId fields. LiveDataLogMetaData extends it, so these members
 * also appear in live data log metadata.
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
    internal class FileExportMetaData : BaseModel
    {
        /// <summary>
        /// The only required member here. It is kept as a string, so no date format is checked.
        /// </summary>
        [JsonProperty("ExportTimeStamp", Required = Required.Always)]
        public string ExportTimeStamp { get; set; }
        [JsonProperty("JobNumber", Required = Required.Default)]
        public string JobNumber { get; set; }
        [JsonProperty("CustomerData", Required = Required.Default)]
        public CustomerData CustomerData { get; set; }
        [JsonProperty("FacilityId", Required = Required.Default)]
        public string FacilityId { get; set; }
        [JsonProperty("BelsaviaId", Required = Required.Default)]
        public string BelsaviaId { get; set; }
    }
}
