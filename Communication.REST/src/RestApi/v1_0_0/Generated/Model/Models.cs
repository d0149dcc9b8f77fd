using System;
using Newtonsoft.Json;

namespace Communication.REST.RestApi.v1_0_0.Generated.Model
{
    /// <summary>
    /// GET /versions: the controller software and the API versions it speaks.
    /// </summary>
    internal class ModelVersion
    {
        [JsonProperty("softwareVersion")]
        public string SoftwareVersion { get; set; }

        [JsonProperty("restApiVersion")]
        public string RestApiVersion { get; set; }

        [JsonProperty("modelApiVersion")]
        public string ModelApiVersion { get; set; }

        [JsonProperty("uiStructureVersion")]
        public string UiStructureVersion { get; set; }
    }

    /// <summary>
    /// GET /deviceId: the device and the facility it runs.
    /// </summary>
    internal class DeviceId
    {
        [JsonProperty("deviceId")]
        public string VarDeviceId { get; set; }

        [JsonProperty("facilityId")]
        public string FacilityId { get; set; }
    }

    /// <summary>
    /// POST /startPairing: the API key issued to this client.
    /// </summary>
    internal class StartPairingResponse
    {
        [JsonProperty("xApiKey")]
        public Guid XApiKey { get; set; }
    }

    /// <summary>
    /// POST /login: the session token and the port of the push WebSocket.
    /// </summary>
    internal class LoginResponse
    {
        [JsonProperty("bearerToken")]
        public string BearerToken { get; set; }

        [JsonProperty("websocketPort")]
        public int WebsocketPort { get; set; }
    }

    /// <summary>
    /// GET/PUT /dateTime: the controller clock in UTC.
    /// </summary>
    internal class DateTimeDto
    {
        [JsonConstructor]
        public DateTimeDto(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        [JsonProperty("dateTime")]
        public DateTime DateTime { get; set; }
    }

    /// <summary>
    /// Body of a request that only reports success.
    /// </summary>
    internal class SuccessRsp
    {
    }

    /// <summary>
    /// POST /message: a ModelApi envelope as a JSON string, in both directions.
    /// </summary>
    internal class ModelApiMessage
    {
        [JsonConstructor]
        public ModelApiMessage(string message)
        {
            Message = message;
        }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// GET /available of the update API (not used by the client).
    /// </summary>
    internal class UpdateAvailable
    {
    }

    /// <summary>
    /// GET /KEMVersion of the update API (not used by the client).
    /// </summary>
    internal class KEMVersions
    {
    }

    /// <summary>
    /// POST /reportTerminal of the update API (not used by the client).
    /// </summary>
    internal class ReportTerminalState
    {
    }
}
