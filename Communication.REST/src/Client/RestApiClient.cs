/*
 * Adapts the common boiler client and request interface to a REST backend that also pushes updates
 * over a WebSocket. The constructor builds one Context, a SessionManager over it, and a
 * WebSocketWrapper that calls back into this object; the context then carries the shared state
 * that later calls read: cache, data service, API implementations, user and connection status.
 * Connecting runs the session manager's initialisation on the thread pool, and CreateDataService
 * seeds a DataService from the cached UI structure and stores it on the context. Incoming
 * WebSocket JSON is deserialized and dispatched by message type, so value changes reach the data
 * service and custom messages reach the session manager as events. Most request overloads forward
 * straight to the REST implementation, while login, logout, components, values, language file and
 * system time add credential, cache, notification or clock bookkeeping.
 */
using System.Runtime.CompilerServices;

using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Internal;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.Service;
using Communication.REST.State;
using Communication.REST.State.States;
using Communication.REST.WebSocket;

using Common;
using Common.Util;

using log4net;

namespace Communication.REST.Client;

/// <summary>
///     Class used for communicating with the boiler using the v1.0.0 of the REST API.
/// </summary>
public sealed class RestApiClient : IApiClient, IWebSocketReceiveCallback, IDisposable
{
    /// <summary>
    /// Shared state for the whole client. The session manager is built over it, the WebSocket is
    /// stored on it, and the request methods read the cache, data service and REST implementation
    /// from it.
    /// </summary>
    private readonly Context _context;
    private readonly ILog _logger;

    /// <summary>
    /// Owns the connection life cycle. The public events subscribe through its Context rather than
    /// through fields of this class.
    /// </summary>
    private readonly SessionManager _sessionManager;

    /// <summary>
    /// Makes Dispose run its teardown at most once.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    ///     Initializes a new instance of the <see cref="RestApiClient" /> class.
    /// </summary>
    /// <param name="connectionLogger">Logger used for debugging purposes.</param>
    public RestApiClient(ILog connectionLogger)
    {
        // Created first because the logger, the session manager and the WebSocket's certificate
        // validator all come from it.
        _context = new Context(connectionLogger);
        _logger = _context.Logger;

        _sessionManager = new SessionManager(_context);

        // Passing this as the receive callback routes every incoming frame to OnMessageReceived.
        // Dispose later reaches the socket through _context.WebSocket, which is why it is stored
        // there.
        var webSocket = new WebSocketWrapper(this, _sessionManager, _context.RemoteCertificateValidator);
        _context.WebSocket = webSocket;
    }

    /// <inheritdoc />
    public event EventHandler<ConnectionStatusChangedEventArgs>? OnConnectionStatusChanged
    {
        // Handlers are kept on the session manager's context, so this class holds no delegate list
        // for this event.
        add => _sessionManager.Context.OnConnectionStatusChanged += value;
        remove => _sessionManager.Context.OnConnectionStatusChanged -= value;
    }

    /// <inheritdoc />
    public event EventHandler<ForcingEnabledChangedEventArgs>? OnForcingEnabledChanged
    {
        add => _sessionManager.Context.OnForcingEnabledChanged += value;
        remove => _sessionManager.Context.OnForcingEnabledChanged -= value;
    }

    /// <inheritdoc />
    public event EventHandler<ConfigurationChangedEventArgs>? OnConfigurationChanged
    {
        add => _sessionManager.Context.OnConfigurationChanged += value;
        remove => _sessionManager.Context.OnConfigurationChanged -= value;
    }

    /// <inheritdoc />
    public event EventHandler<NewErrorLogEventArgs>? OnNewErrorLog;


    /// <inheritdoc />
    public Task<ConnectResultCode> ConnectAsync(ConnectArguments arguments, CancellationToken cancellationToken, EventHandler<ConnectProgressEventArgs>? progressEventHandler = null)
    {
        // A token that is already cancelled returns a completed result without raising the Started
        // progress or touching the session manager.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(ConnectResultCode.ConnectCanceled);
        }

        // Started is raised synchronously on the caller's thread, before the work moves to the
        // thread pool.
        progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Started));

        // Any exception from InitAsync, including a cancellation exception, is logged and mapped
        // to UnknownConnectError, so the returned task never faults.
        return Task.Run(async () =>
        {
            try
            {
                return await _sessionManager.InitAsync(arguments, progressEventHandler, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error($"[{nameof(RestApiClient)}.{nameof(ConnectAsync)}] An exception occurred.", e);
                return ConnectResultCode.UnknownConnectError;
            }
        });
    }

    /// <inheritdoc />
    public void SetInitialConnectProcedureFinished()
    {
    }

    /// <inheritdoc />
    IValueDataService? IApiClient.CreateDataService(TimeSpan initialInterval, string connectionId)
    {
        // This check runs outside the try block, so a bad ID throws instead of producing the null
        // result used for other failures.
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            throw new ArgumentNullException(nameof(connectionId), "Did not provide a valid connection ID");
        }

        try
        {
            // Check if we have a UI structure cached
            var uiStructure = _sessionManager.Context.Cache?.GetUiStructureCache();
            // Without a cached UI structure the threshold falls back to the Unix epoch, and
            // initialValues stays null. With a cache stamped 10:00, a value stamped 09:59 is
            // dropped and one stamped 10:00 is kept, because the comparison is >=.
            var minValidTimestamp = uiStructure?.Timestamp ?? DateTime.UnixEpoch;

            IEnumerable<IValue>? initialValues = uiStructure?.InitialValues?.Where(x => x.Timestamp >= minValidTimestamp);

            var dataService = new DataService(connectionId, initialValues)
            {
                MinValidTimestamp = minValidTimestamp
            };

            // Once stored here, this instance receives WebSocket model changes and successful
            // GetValues results.
            _sessionManager.Context.DataService = dataService;

            // New observers start from the current status and retry counter instead of waiting for
            // the next change.
            var (connectionStatus, retryCounter) = _context.GetConnectionStatus();
            dataService.NotifyObservers(new ConnectionStatusChangedEventArgs(connectionStatus, retryCounter));

            return dataService;
        }
        catch (Exception e)
        {
            // A failure while building or seeding the service is logged and reported as null
            // rather than thrown.
            _logger.Error($"[{nameof(RestApiClient)}.{nameof(IApiClient.CreateDataService)}] An error occurred.", e);
            return null;
        }
    }

    /// <inheritdoc />
    public Communication.Common.Data.Version? BoilerSoftwareVersion => _context.BoilerSoftwareVersion;

    /// <inheritdoc />
    public BoilerInformation? BoilerInformation => _context.BoilerInformation;

    /// <inheritdoc />
    public User? CurrentUser => _context.CurrentUser;

    /// <inheritdoc />
    public Permission CurrentPermission => _context.CurrentUserPermission ?? Permission.RestrictedControl;

    /// <inheritdoc />
    public IValueDescriptor? BoilerPlantStatusValue { get; } = null;

    /// <inheritdoc />
    public IValueDescriptor? BoilerStatusValue => _context.BoilerStatusValueDescriptor;

    /// <inheritdoc />
    public Variant<IValueDescriptor, string>? BoilerPlantName => _context.BoilerPlantName;

    /// <inheritdoc />
    public BoilerControllerType ConnectedControllerType => BoilerControllerType.Bmu;

    /// <inheritdoc />
    public ConnectionStatus ConnectionStatus => _context.GetConnectionStatus().status;

    /// <inheritdoc />
    public bool IsForcingEnabled => _context.IsForcingEnabled;

    /// <inheritdoc />
    public BoilerTypeInfo BoilerType => new(Communication.Common.Data.BoilerType.Unknown, "");

    /// <inheritdoc />
    public TimeSpan TimeDifference => Context.TimeDifference;

    /// <inheritdoc />
    public CacheKey CacheKey => _context.GetCacheKey();

    /// <inheritdoc />
    void IApiClient.SetProxy(IConnectionProxy? connectionProxy)
    {
    }

    /// <inheritdoc />
    public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission)
    {
        // A null descriptor is logged and treated as not visible.
        if (valueDescriptor == null)
        {
            _logger.Error($"[{nameof(RestApiClient)}.{nameof(IsValueVisible)}] Descriptor was null.");
            return false;
        }

        // An explicit filter permission overrides the user's permission, and CurrentPermission
        // falls back to RestrictedControl. The check relies on Permission ordering: a value is
        // visible when the permission ranks at or above its ReadPermission.
        Permission permission = filterPermission ?? CurrentPermission;
        return permission >= valueDescriptor.ReadPermission;
    }

    /// <inheritdoc />
    public async Task CloseAsync()
    {
        _logger.Info($"[{nameof(RestApiClient)}.{nameof(CloseAsync)}]");

        var sessionManager = _sessionManager;
        if (sessionManager == null)
        {
            _logger.Warn($"[{nameof(RestApiClient)}.{nameof(CloseAsync)}] Session manager was null.");
            return;
        }

        // Only shuts the session down. Disposal of the socket, data service and context is left to
        // Dispose.
        await sessionManager.ShutdownAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // Teardown order is the session manager first, then the context's WebSocket and data
        // service, then the context itself.
        _sessionManager?.SafeDispose();

        if (_context != null)
        {
            _context.WebSocket?.SafeDispose();
            _context.DataService?.SafeDispose();
            _context.SafeDispose();
        }
    }

    #region Private Methods

    /// <summary>
    /// Null messages are ignored. Model changes become value updates and custom messages become
    /// session events. Unknown types are logged as Fatal, and handler exceptions are logged and
    /// swallowed, so one bad message never propagates back into the WebSocket callback.
    /// </summary>
    private void ProcessModelApiWebsocketMessage(IModelApiMessage? message)
    {
        if (message == null)
        {
            return;
        }

        try
        {
            switch (message)
            {
                case ModelChangesMessage modelChangesMessage:
                    ProcessWebSocketModelChangesMessage(modelChangesMessage);
                    break;

                case CustomMessage customMessage:
                    ProcessWebSocketCustomMessage(customMessage);
                    break;

                default:
                    _logger.Fatal($"[{nameof(RestApiClient)}.{nameof(ProcessModelApiWebsocketMessage)}] Not implemented message type: {message.GetType().FullName}!");
                    break;
            }
        }
        catch (Exception e)
        {
            _logger.Error($"[{nameof(RestApiClient)}.{nameof(ProcessModelApiWebsocketMessage)}] An error occurred. Message type: {message.GetType().Name}", e);
        }
    }

    /// <summary>
    /// Without a converter nothing is parsed. Parsing still happens before the data service check,
    /// so updates that arrive while no data service exists are parsed and then discarded.
    /// </summary>
    private void ProcessWebSocketModelChangesMessage(ModelChangesMessage modelChangesMessage)
    {
        var changes = modelChangesMessage.Changes;
        var converter = _context.ModelApiImpl?.DtoConverter;
        if (converter == null)
        {
            _logger.Fatal($"[{nameof(RestApiClient)}.{nameof(ProcessWebSocketModelChangesMessage)}] Parser is null.");
            return;
        }

        // ToList materialises the parsed sequence once before it is handed to the data service.
        var updates = converter.ParseValueUpdates(changes).ToList();

        var dataService = _context.DataService;
        if (dataService == null)
        {
            _logger.Warn($"[{nameof(RestApiClient)}.{nameof(ProcessWebSocketModelChangesMessage)}] Data service is null.");
            return;
        }

        dataService.Notify(updates);
    }

    /// <summary>
    /// Needs both the DTO converter and the message interpreter. The message timestamp is converted
    /// by the interpreter, the payload is copied into a list (null when absent), and the resulting
    /// event is passed to the session manager.
    /// </summary>
    private void ProcessWebSocketCustomMessage(CustomMessage customEventMessage)
    {
        var converter = _context.ModelApiImpl?.DtoConverter;
        if (converter == null)
        {
            _logger.Fatal($"[{nameof(RestApiClient)}.{nameof(ProcessWebSocketCustomMessage)}] DTO converter is null.");
            return;
        }

        var messageInterpreter = _context.ModelApiImpl?.MessageInterpreter;
        if (messageInterpreter == null)
        {
            _logger.Fatal($"[{nameof(RestApiClient)}.{nameof(ProcessWebSocketCustomMessage)}] Message interpreter is null.");
            return;
        }

        var eventCode = customEventMessage.CustomCode;
        var eventTimestamp = messageInterpreter.ConvertTimestamp(customEventMessage.Timestamp);
        var eventPayload = customEventMessage.Payload?.ToList();
        var modelApiEvent = converter.GetEvent(eventCode, eventTimestamp, eventPayload);
        _sessionManager.OnModelApiEvent(modelApiEvent);
    }

    #endregion

    #region WebSocket Receiver

    /// <summary>
    /// Null JSON is logged as a warning. A missing model API implementation means the frame cannot
    /// be interpreted, so it is logged as Fatal and dropped.
    /// </summary>
    void IWebSocketReceiveCallback.OnMessageReceived(in WebSocketMessage message)
    {
        var jsonString = message.JsonString;
        if (jsonString == null)
        {
            _logger.Warn($"[{nameof(RestApiClient)}.{nameof(IWebSocketReceiveCallback.OnMessageReceived)}] Received messages was null.");
            return;
        }

        var modelApiImpl = _context.ModelApiImpl;
        if (modelApiImpl == null)
        {
            _logger.Fatal($"[{nameof(RestApiClient)}.{nameof(IWebSocketReceiveCallback.OnMessageReceived)}] Model API implementation was null.");
            return;
        }

        // Deserialization may yield null, which ProcessModelApiWebsocketMessage ignores.
        var model = modelApiImpl.DeserializeMessage(jsonString);
        ProcessModelApiWebsocketMessage(model);
    }

    #endregion

    #region IBoilerApi Implementation

    /// <inheritdoc />
    public bool IsFeatureSupported(IBoilerApi.ApiFeature feature)
    {
        // Feature support is decided entirely by the REST implementation.
        return _context.RestApiImpl.IsFeatureSupported(feature);
    }

    /// <inheritdoc />
    public PongResponse ProcessRequest(PingRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public LoginResponse ProcessRequest(LoginRequest request)
    {
        // A null request or missing credentials returns CredentialsMissing without contacting the
        // server.
        if (request?.Credentials == null)
        {
            _logger.Warn($"[{nameof(RestApiClient)}.{nameof(LoginRequest)}] Did not provide any login credentials.");
            return new LoginResponse(LoginFailureReason.CredentialsMissing);
        }

        LoginResponse response;
        try
        {
            // The REST auth error event is marked suppressed for the session manager while the
            // login call runs. The finally block clears the suppression with null even if the call
            // throws.
            _sessionManager.SuppressEvent(Event.RestApiAuthError);
            response = _context.RestApiImpl.ProcessRequest(request);
        }
        finally
        {
            _sessionManager.SuppressEvent(null);
        }

        if (!response.WasSuccessful)
        {
            _logger.Warn($"[{nameof(RestApiClient)}.{nameof(LoginRequest)}] Failed to login user: {response.StatusCode}");
            return response;
        }

        // Only a successful login updates the current user and stores the credentials. A failed
        // login leaves both untouched.
        _context.CurrentUser = response.UserInfo;
        _context.SaveUserCredentials(request.Credentials);

        return response;
    }

    /// <inheritdoc />
    public LogoutResponse ProcessRequest(LogoutRequest request)
    {
        // A null permission is treated as no logged-in user, so ExecutionError is returned without
        // a server call.
        if (_context.CurrentUserPermission == null)
        {
            _logger.Warn($"[{nameof(RestApiClient)}.{nameof(LogoutRequest)}] No user was logged in at the time.");
            return new LogoutResponse(ResponseState.StatusCode.ExecutionError);
        }

        var response = _context.RestApiImpl.ProcessRequest(request);

        if (!response.WasSuccessful)
        {
            _logger.Error($"[{nameof(RestApiClient)}.{nameof(LogoutRequest)}] Failed to login user: {response.StatusCode}");
        }

        // Stored credentials are cleared whether or not the server logout succeeded. CurrentUser
        // is not reset here.
        _context.SaveUserCredentials(null);

        return response;
    }

    /// <inheritdoc />
    public GetComponentsResponse ProcessRequest(GetComponentsRequest request)
    {
        // A cached UI structure answers the request if either component list is non-empty.
        // Otherwise the full UI structure is fetched with the caller's cancellation token, cached
        // on success, and that response is returned directly.
        var cache = _context.Cache;
        var uiStructure = cache.GetUiStructureCache();
        var components = uiStructure?.Components;
        var hardwareComponents = uiStructure?.HardwareComponents;
        if ((components != null && components.Count > 0) || (hardwareComponents != null && hardwareComponents.Count > 0))
        {
            return new GetComponentsResponse(components, hardwareComponents);
        }

        var response = _context.RestApiImpl.ProcessRequest(new GetUiStructureRequest(request.CancellationToken));
        if (response.WasSuccessful)
        {
            cache.UpdateUiStructureCache(_context, response.UiStructure);
        }

        return response;
    }

    /// <inheritdoc />
    public GetValuesResponse ProcessRequest(GetValuesRequest request)
    {
        // A successful poll is also pushed to the data service, so observers see polled values the
        // same way as WebSocket changes.
        var response = _context.RestApiImpl.ProcessRequest(request);

        if (response.WasSuccessful)
        {
            _context.DataService?.Notify(response.Values);
        }

        return response;
    }

    /// <inheritdoc />
    public SetValueResponse ProcessRequest(SetValueRequest request)
    {
        // Only logs the new value. Validation and execution are left to the REST implementation.
        _logger.Info($"[{nameof(RestApiClient)}.{nameof(SetValueRequest)}] Value: {request?.NewValue}");
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public ForceValueResponse ProcessRequest(ForceValueRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public EnableForcingResponse ProcessRequest(EnableForcingRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request)
    {
        // An empty language cache counts as a miss, the same as a null one. Only a successful
        // fetch refills it.
        var cache = _context.Cache;
        var texts = cache.GetLanguageFileCache();
        if (texts != null && texts.Count > 0)
        {
            return new GetLanguageFileResponse(texts);
        }

        var response = _context.RestApiImpl.ProcessRequest(request);
        if (response.WasSuccessful)
        {
            cache.UpdateLanguageFileCache(response.Texts);
        }

        return response;
    }

    /// <inheritdoc />
    public GetVersionsResponse ProcessRequest(GetVersionsRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request)
    {
        // The local UTC time is taken just before the call. Context.TimeDifference is accessed
        // through the type name, so the offset is shared by all instances and is what the
        // TimeDifference property returns.
        DateTime offsetBefore = DateTime.UtcNow;
        var response = _context.RestApiImpl.ProcessRequest(request);

        if (response.WasSuccessful)
        {
            // The offset is the boiler time minus the local time before the request. For example,
            // local 12:00:00 with a response of 12:05:00 gives plus five minutes. A failed
            // response leaves the previous offset unchanged.
            Context.TimeDifference = response.DateTime.Subtract(offsetBefore);
        }

        return response;
    }

    /// <inheritdoc />
    public ResetResponse ProcessRequest(ResetRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public RemoteControlResponse ProcessRequest(RemoteControlRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    public SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request)
    {
        return _context.RestApiImpl.ProcessRequest(request);
    }

    /// <inheritdoc />
    InternalTaskResponse IBoilerApi.ProcessRequest(InternalTaskRequest request)
    {
        // The explicit interface implementation keeps internal tasks off the public surface of
        // this class, yet they still forward to the REST implementation.
        return _context.RestApiImpl.ProcessRequest(request);
    }

    #endregion
}
