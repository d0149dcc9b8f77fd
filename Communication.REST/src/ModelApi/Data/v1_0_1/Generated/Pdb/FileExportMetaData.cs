/*
 * Export metadata in which only ExportTimeStamp must be present and non-null; JSON without it
 * throws during population, while the other four fields may be absent or null.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class FileExportMetaData : BaseModel
    {
        /// <summary>
        /// Kept as a string, so no date format is checked here.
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
