/*
 * Describes one error: its key, solved and acknowledged flags, severity, a numeric timestamp and a
 * description. ErrorKey is a nested model object that needs its own "_Type". No field is marked
 * required, so missing ones stay false, zero or null.
 */
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
#pragma warning disable // Disable all warnings

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class Error : BaseModel
    {
        [JsonProperty("ErrorKey")]
        public ErrorKey ErrorKey { get; set; }

        [JsonProperty("IsSolved")]
        public bool IsSolved { get; set; }

        [JsonProperty("IsAcknowledged")]
        public bool IsAcknowledged { get; set; }

        [JsonProperty("ErrorSeverity")]
        public ErrorSeverity ErrorSeverity { get; set; }

        [JsonProperty("TimeStamp")]
        public ulong TimeStamp { get; set; }

        [JsonProperty("ErrorDescription")]
        public string ErrorDescription { get; set; }
    }
}
