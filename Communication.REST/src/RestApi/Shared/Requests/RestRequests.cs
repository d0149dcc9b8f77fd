/*
 * Each REST-only request is paired with a response whose status-code constructor is what its
 * CreateResponse calls. That lets ExecuteRequest and the NotSupported path build a failure
 * response for any of them without knowing the type. Success constructors take the payload and
 * leave the status to AbstractResponse. Failure constructors leave every payload property at its
 * default, so callers should check the status before reading data. GetUiStructureResponse also
 * derives from GetComponentsResponse and adds a ConnectResultCode, so a connect can tell a
 * cancelled outcome from an error.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Client;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.WebSocket;
using Communicator.Response;
using StatusCode = Communication.Common.Api.Requests.ResponseState.StatusCode;

namespace Communication.REST.RestApi.Shared.Requests
{
    // Requests the REST client sends on its own behalf while connecting. They go straight to an
    // IRestApi, never through the communicator, so Process() reports them unsupported there.

    /// <summary>
    /// Base of the REST-only requests.
    /// </summary>
    internal abstract class AbstractRestRequest : AbstractRequest
    {
        protected AbstractRestRequest(CancellationToken cancellationToken)
            : base(cancellationToken)
        {
        }

        /// <summary>
        /// Going through CreateResponse keeps the concrete response type of each subclass.
        /// </summary>
        protected override IResponse Process()
        {
            return CreateResponse(StatusCode.NotSupported);
        }
    }

    internal sealed class GetSystemVersionsRequest : AbstractRestRequest
    {
        public GetSystemVersionsRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        /// <summary>
        /// Each request's CreateResponse must return its own response type, because ExecuteRequest
        /// and NotSupported cast the result to it.
        /// </summary>
        internal override IResponse CreateResponse(StatusCode statusCode) => new GetSystemVersionsResponse(statusCode);
    }

    /// <summary>
    /// The controller software version and the REST, ModelApi protocol and ModelApi data (UI structure) versions.
    /// </summary>
    internal sealed class GetSystemVersionsResponse : AbstractResponse
    {
        /// <summary>
        /// None of the four versions is checked, so any of them may be null.
        /// </summary>
        public GetSystemVersionsResponse(Version softwareVersion, Version restApiVersion, Version modelApiProtocolVersion, Version modelApiDataVersion)
        {
            SoftwareVersion = softwareVersion;
            RestApiVersion = restApiVersion;
            ModelApiProtocolVersion = modelApiProtocolVersion;
            ModelApiDataVersion = modelApiDataVersion;
        }

        /// <summary>
        /// A failed call leaves all four versions null.
        /// </summary>
        public GetSystemVersionsResponse(StatusCode statusCode)
            : base(statusCode)
        {
        }

        public Version SoftwareVersion { get; }

        public Version RestApiVersion { get; }

        public Version ModelApiProtocolVersion { get; }

        public Version ModelApiDataVersion { get; }
    }

    internal sealed class GetDeviceIdRequest : AbstractRestRequest
    {
        public GetDeviceIdRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        internal override IResponse CreateResponse(StatusCode statusCode) => new GetDeviceIdResponse(statusCode);
    }

    internal sealed class GetDeviceIdResponse : AbstractResponse
    {
        public GetDeviceIdResponse(string deviceId, long facilityId)
        {
            DeviceId = deviceId;
            FacilityId = facilityId;
        }

        public GetDeviceIdResponse(StatusCode statusCode)
            : base(statusCode)
        {
        }

        public string DeviceId { get; }

        /// <summary>
        /// The initializer runs for both constructors, and the success constructor overwrites it.
        /// So -1 remains only in a failure response, where DeviceId is also null.
        /// </summary>
        public long FacilityId { get; } = -1;
    }

    /// <summary>
    /// Pairs this client with the controller given by <see cref="ConnectArguments"/>.
    /// </summary>
    internal sealed class PairDeviceRequest : AbstractRestRequest
    {
        public PairDeviceRequest(ConnectArguments connectArguments, CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
            // Stored as given, null included.
            ConnectArguments = connectArguments;
        }

        public ConnectArguments ConnectArguments { get; }

        internal override IResponse CreateResponse(StatusCode statusCode) => new PairDeviceResponse(statusCode);
    }

    /// <summary>
    /// The API key issued at pairing and the server certificate to pin from then on.
    /// </summary>
    internal sealed class PairDeviceResponse : AbstractResponse
    {
        public PairDeviceResponse(string apiKey, X509Certificate2 certificate)
        {
            ApiKey = apiKey;
            Certificate = certificate;
        }

        /// <summary>
        /// A failure leaves ApiKey and Certificate null, so there is nothing to pin.
        /// </summary>
        public PairDeviceResponse(StatusCode statusCode)
            : base(statusCode)
        {
        }

        public string ApiKey { get; }

        public X509Certificate2 Certificate { get; }
    }

    internal sealed class RestClientLoginRequest : AbstractRestRequest
    {
        public RestClientLoginRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        internal override IResponse CreateResponse(StatusCode statusCode) => new RestClientLoginResponse(statusCode);
    }

    /// <summary>
    /// The session token (JWT) and where the push WebSocket is served.
    /// </summary>
    internal sealed class RestClientLoginResponse : AbstractResponse
    {
        /// <summary>
        /// Both values are stored unchecked.
        /// </summary>
        public RestClientLoginResponse(WebSocketEndpointInfo webSocketInfo, string jwtToken)
        {
            WebSocketInfo = webSocketInfo;
            JwtToken = jwtToken;
        }

        /// <summary>
        /// A failure leaves both WebSocketInfo and JwtToken null.
        /// </summary>
        public RestClientLoginResponse(StatusCode statusCode)
            : base(statusCode)
        {
        }

        public WebSocketEndpointInfo WebSocketInfo { get; }

        public string JwtToken { get; }
    }

    internal sealed class RestClientLogoutRequest : AbstractRestRequest
    {
        public RestClientLogoutRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        internal override IResponse CreateResponse(StatusCode statusCode) => new RestClientLogoutResponse(statusCode);
    }

    internal sealed class RestClientLogoutResponse : AbstractResponse
    {
        public RestClientLogoutResponse(StatusCode statusCode)
            : base(statusCode)
        {
        }
    }

    internal sealed class GetUiStructureRequest : AbstractRestRequest
    {
        public GetUiStructureRequest(CancellationToken cancellationToken = default)
            : base(cancellationToken)
        {
        }

        internal override IResponse CreateResponse(StatusCode statusCode) => new GetUiStructureResponse(statusCode);
    }

    /// <summary>
    /// The UI structure; as a <see cref="GetComponentsResponse"/> it answers a components request
    /// with its components. <see cref="ResultCode"/> says how a failure ends a connect.
    /// </summary>
    internal sealed class GetUiStructureResponse : GetComponentsResponse
    {
        /// <summary>
        /// A null structure passes null components to the base and still sets Success, so Success
        /// alone does not guarantee that UiStructure is non-null.
        /// </summary>
        public GetUiStructureResponse(UiStructure uiStructure)
            : base(uiStructure?.Components, uiStructure?.HardwareComponents)
        {
            UiStructure = uiStructure;
            ResultCode = ConnectResultCode.Success;
        }

        public GetUiStructureResponse(StatusCode statusCode)
            : base(statusCode)
        {
            // Only Cancelled maps to ConnectResultCode.Cancelled; every other status, NotLoggedIn
            // and NotSupported included, becomes Error.
            ResultCode = statusCode == StatusCode.Cancelled ? ConnectResultCode.Cancelled : ConnectResultCode.Error;
        }

        /// <summary>
        /// For outcomes a status code cannot express: the status is fixed at RequestFailed, and the
        /// caller picks the result code.
        /// </summary>
        public GetUiStructureResponse(ConnectResultCode resultCode)
            : base(StatusCode.RequestFailed)
        {
            ResultCode = resultCode;
        }

        public UiStructure UiStructure { get; }

        /// <summary>
        /// Every constructor sets this, so it is never left at its default.
        /// </summary>
        public ConnectResultCode ResultCode { get; }
    }
}
