/*
 * Callers pick an overload by the request's static type. Each request class has one entry here,
 * and the signature fixes its response type. UpdateConfiguration replaces the base path, token,
 * key or timeout on a live instance, and ApiConfiguration reads back what was last set. Requests a
 * controller cannot serve still have an overload here; AbstractRestApi answers them with a
 * NotSupported status rather than an exception.
 */
using System;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.REST.RestApi.Shared.Requests;

namespace Communication.REST.RestApi.Shared
{
    /// <summary>
    /// One version of a controller's REST API: the boiler requests of <see cref="IBoilerApi"/> and
    /// the REST-only requests of the connect sequence.
    /// </summary>
    internal interface IRestApi
    {
        /// <summary>
        /// Fixed per implementation; AbstractRestApi leaves it to each version.
        /// </summary>
        Version Version { get; }

        ApiConfiguration ApiConfiguration { get; }

        /// <summary>
        /// In AbstractRestApi a null configuration throws and leaves the previous one in place.
        /// </summary>
        void UpdateConfiguration(ApiConfiguration configuration);

        /// <summary>
        /// From now on the responses of this instance no longer feed the state machine (the session is closing).
        /// </summary>
        void EnterShutdownPhase();

        /// <summary>
        /// Answered per version; AbstractRestApi leaves it abstract.
        /// </summary>
        bool IsFeatureSupported(IBoilerApi.ApiFeature feature);

        /// <summary>
        /// This and the next four overloads take the REST-only requests. Their own Process()
        /// reports NotSupported, so these overloads are the only way they are served.
        /// </summary>
        GetSystemVersionsResponse ProcessRequest(GetSystemVersionsRequest request);

        GetDeviceIdResponse ProcessRequest(GetDeviceIdRequest request);

        PairDeviceResponse ProcessRequest(PairDeviceRequest request);

        RestClientLoginResponse ProcessRequest(RestClientLoginRequest request);

        RestClientLogoutResponse ProcessRequest(RestClientLogoutRequest request);

        GetUiStructureResponse ProcessRequest(GetUiStructureRequest request);

        /// <summary>
        /// AbstractRestApi answers ping with NotSupported unless a version overrides it.
        /// </summary>
        PongResponse ProcessRequest(PingRequest request);

        LoginResponse ProcessRequest(LoginRequest request);

        LogoutResponse ProcessRequest(LogoutRequest request);

        GetValuesResponse ProcessRequest(GetValuesRequest request);

        SetValueResponse ProcessRequest(SetValueRequest request);

        ForceValueResponse ProcessRequest(ForceValueRequest request);

        EnableForcingResponse ProcessRequest(EnableForcingRequest request);

        GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request);

        GetVersionsResponse ProcessRequest(GetVersionsRequest request);

        /// <summary>
        /// AbstractRestApi answers this from context data alone, without contacting the controller.
        /// </summary>
        GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request);

        SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request);

        GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request);

        AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request);

        GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request);

        SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request);

        /// <summary>
        /// AbstractRestApi answers this and the five overloads after it with NotSupported, unless a
        /// version overrides them.
        /// </summary>
        ResetResponse ProcessRequest(ResetRequest request);

        SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request);

        RemoteControlResponse ProcessRequest(RemoteControlRequest request);

        TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request);

        SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request);

        InternalTaskResponse ProcessRequest(InternalTaskRequest request);

        GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request);

        SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request);
    }
}
