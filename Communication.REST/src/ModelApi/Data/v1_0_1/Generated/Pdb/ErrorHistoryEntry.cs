/*
 * Links a timestamp and an event value to an Error snapshot; Error is read through the model
 * converter, so its JSON needs "_Type": "Error".
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ErrorHistoryEntry : BaseModel
    {
        [JsonProperty("TimeStamp")]
        public ulong TimeStamp { get; set; }
        
        [JsonProperty("ErrorEvent")]
        public ErrorEvent ErrorEvent { get; set; }

        [JsonProperty("Error")]
        public Error Error { get; set; }
    }
}
