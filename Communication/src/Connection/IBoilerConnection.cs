/*
 * Declares what one open connection exposes. Its identity and its changing state come as init-only
 * snapshots (ConnectionInfo and StatusInfo), alongside change events and permission and feature
 * checks. Each controller operation is one asynchronous request that takes its own request type
 * and returns the matching response. ConnectionId is the key under which the connections manager
 * lists, returns and closes a connection, and the manager runs CloseConnectionAsync from the
 * internal interface before disposing it.
 */
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using log4net;

namespace Communication.Connection;

/// <summary>
/// One open boiler connection as the application sees it: requests, live values, status and
/// events of one controller, whatever its protocol.
/// </summary>
public interface IBoilerConnection : IDisposable
{
    string ConnectionId { get; }

    /// <summary>
    /// The current status; StatusInfo carries one too, as part of its snapshot.
    /// </summary>
    ConnectionStatus ConnectionStatus { get; }

    /// <summary>
    /// An init-only snapshot, so a change in identity can only show as a new object, never as
    /// changed fields.
    /// </summary>
    ConnectionInfo ConnectionInfo { get; }

    StatusInfo StatusInfo { get; }

    /// <summary>
    /// Keys this controller's language files in ILanguageFileHandler and ILanguageFileResolver.
    /// </summary>
    CacheKey CacheKey { get; }

    IValueDataService DataService { get; }

    ILog ConnectionLogger { get; }

    event EventHandler<NewErrorLogEventArgs> OnErrorLogReceived;

    event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

    event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;

    event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

    event Action<string> OnUserChanged;

    event Action OnTimeChanged;

    bool IsFeatureSupported(IBoilerApi.ApiFeature feature);

    bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null);

    void SetInitialConnectProcedureFinished();

    Task<PongResponse> PingAsync(PingRequest request);

    Task<LoginResponse> LoginAsync(LoginRequest request);

    Task<LogoutResponse> LogoutAsync(LogoutRequest request);

    Task<GetComponentsResponse> GetComponentsAsync(GetComponentsRequest request);

    Task<GetValuesResponse> GetValuesAsync(GetValuesRequest request);

    Task<SetValueResponse> SetValueAsync(SetValueRequest request);

    Task<ForceValueResponse> ForceValueAsync(ForceValueRequest request);

    /// <summary>
    /// RequiredPermission sets Expert as the lowest permission for switching forcing on; the
    /// forcing state is visible through OnForcingEnabledChanged and StatusInfo.IsForcingEnabled.
    /// </summary>
    Task<EnableForcingResponse> EnableForcingAsync(EnableForcingRequest request);

    Task<GetLanguageFileResponse> GetLanguageFilesAsync(GetLanguageFileRequest request);

    Task<GetVersionsResponse> GetVersionsAsync(GetVersionsRequest request);

    Task<GetCustomerInfoResponse> GetCustomerInfoAsync(GetCustomerInfoRequest request);

    Task<SetCustomerInfoResponse> SetCustomerInfoAsync(SetCustomerInfoRequest request);

    Task<GetErrorLogsResponse> GetErrorLogsAsync(GetErrorLogsRequest request);

    Task<AcknowledgeErrorResponse> AcknowledgeErrorAsync(AcknowledgeErrorRequest request);

    Task<GetSystemDateTimeResponse> GetSystemDateTimeAsync(GetSystemDateTimeRequest request);

    Task<SetSystemDateTimeResponse> SetSystemDateTimeAsync(SetSystemDateTimeRequest request);

    Task<ResetResponse> ResetAsync(ResetRequest request);

    Task<SetBoilerLanguageResponse> SetBoilerLanguageAsync(SetBoilerLanguageRequest request);

    Task<RemoteControlResponse> RemoteControlAsync(RemoteControlRequest request);

    Task<TriggerFunctionResponse> TriggerFunctionAsync(TriggerFunctionRequest request);

    Task<SetBoilerReleaseCodeResponse> SetBoilerReleaseCodeAsync(SetBoilerReleaseCodeRequest request);

    Task<GetSystemConfigurationResponse> GetSystemConfigurationAsync(GetSystemConfigurationRequest request);

    Task<SetSystemConfigurationResponse> SetSystemConfigurationAsync(SetSystemConfigurationRequest request);
}
