/*
 * Pairs a size value with a list of history entries; nothing here ties ErrorHistorySize to the
 * list's count, so the two can differ.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorHistory : BaseModel
    {
        [JsonProperty("ErrorHistorySize")]
        public uint ErrorHistorySize { get; set; }

        [JsonProperty("ErrorHistoryEntries")]
        public System.Collections.Generic.List<ErrorHistoryEntry> ErrorHistoryEntries { get; set; }
    }
}
