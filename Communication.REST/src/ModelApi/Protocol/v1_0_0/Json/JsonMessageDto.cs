/*
 * Holds a protocol message in flat JSON form: header fields plus an untyped JObject payload,
 * written by Newtonsoft under underscore-prefixed keys. It implements both IMessageInfo and
 * IModelApiMessage, so the same object can hand its header to the typed message constructors.
 */
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Json
{
    internal class JsonMessageDto : IMessageInfo, IModelApiMessage
    {
        [JsonProperty("_MessageType")]
        public MessageType MessageType { get; set; }

        [JsonProperty("_MessageCode")]
        public MessageCode MessageCode { get; set; }

        [JsonProperty("_MessageId")]
        public string MessageId { get; set; }

        [JsonProperty("_ParticipantId")]
        public string ParticipantId { get; set; }

        [JsonProperty("_CorrelationId")]
        public string CorrelationId { get; set; }

        [JsonProperty("_TimeStamp")]
        public long Timestamp { get; set; }

        [JsonProperty("_Payload")]
        public JObject Payload { get; set; }


        public override string ToString() => JsonConvert.SerializeObject(this);

        public string ToStringAnonymous()
        {
            // FromObject uses the JsonProperty names, so the key written next must match the
            // attribute on ParticipantId. With any other key the indexer would add a new entry and
            // leave the real ID in the output.
            JObject modObj = JObject.FromObject(this);
            modObj["_ParticipantId"] = "<anonymized>";
            return JsonConvert.SerializeObject(modObj, Formatting.Indented);
        }
    }

}
