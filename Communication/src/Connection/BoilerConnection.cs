/*
 * Wraps one API client as a single boiler connection. Each public request method returns a
 * ConnectionClosed response once the connection is closed or disposed; otherwise it passes the
 * request to CheckConfigureAndEnqueueRequestAsync, which attaches the client and runs the request
 * through RequestWrapper under this connection's ID. Events from the client (error logs,
 * connection status, forcing, configuration) are re-raised to this connection's subscribers,
 * mostly after the connection ID is stamped onto their arguments. The value data service is
 * created lazily, and a status event that arrives before it exists is kept and replayed when it is
 * created. CloseConnectionAsync reads the client, so it runs before Dispose, which releases and
 * clears the client and removes the connection's action after a delay.
 */
using System;
using global::Communication.Common.Api;
using log4net;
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
using Communication.Common.Api.Requests;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using System.Threading.Tasks;
using Communicator.Action;
using Communicator.Command;
using System.Runtime.CompilerServices;
using global::Common.Util;
using global::Logging;
using ResponseStateCode = Communication.Common.Api.Requests.ResponseState.StatusCode;

namespace Communication.Connection;

public sealed class BoilerConnection : IBoilerConnection, IDisposable, IBoilerConnectionInternal, IConnectionProxy
{
    /// <summary>
    /// Seconds that the background task started by Dispose waits before it removes this
    /// connection's action from ActionManager.
    /// </summary>
    private const int REMOVE_COMMUNICATOR_ACTION_DELAY_SEC = 15;

    /// <summary>
    /// Compared with &gt;= in CheckConfigureAndEnqueueRequestAsync, so Integrator and every higher
    /// permission get DoShowDebugMessage set when a debug message is present.
    /// </summary>
    private const Permission MIN_PERMISSION_RESPONSE_DEBUG_MESSAGE = Permission.Integrator;

    private readonly ILog _logger;

    /// <summary>
    /// Set by Dispose. Together with _isClosed it makes every request method return a
    /// ConnectionClosed response without touching the client.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Set by CloseConnectionAsync. It also makes a second close call return at once.
    /// </summary>
    private bool _isClosed;

    /// <summary>
    /// Not readonly because Dispose sets it to null. ConnectionInfo checks for that null and
    /// returns null.
    /// </summary>
    private IApiClient _apiClient;

    /// <summary>
    /// Dispose disposes the created value and then sets this field to null.
    /// </summary>
    private Lazy<IValueDataService> _lazyDataService;

    /// <summary>
    /// Holds the latest status event received while the data service did not yet exist. Each newer
    /// event overwrites it, so only the last one is replayed by the factory, which then clears it.
    /// </summary>
    private ConnectionStatusChangedEventArgs _lazyDataServiceCachedConnectionStatusEvent;

    private readonly string _connectionId;

    private readonly string _connectionString;

    /// <summary>
    /// Local time taken when the constructor runs, reported as ConnectedTimestamp in
    /// ConnectionInfo.
    /// </summary>
    private readonly DateTime _connectionEstablishedTimestamp;

    /// <summary>
    /// Serializes add and remove on the private error-log event behind
    /// IBoilerConnection.OnErrorLogReceived.
    /// </summary>
    private readonly object _objectLock = new();

    /// <summary>
    /// The logger falls back to the default logger and the client is mandatory. The connection ID
    /// must not be blank, while the connection string is stored unchecked. The refresh interval is
    /// used only when the data service is first created.
    /// </summary>
    internal BoilerConnection(IApiClient apiClient, string connectionId, string connectionString, TimeSpan refreshInterval, ILog connectionLogger)
    {
        _logger = connectionLogger ?? Logger.Default();

        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient), "Cannot create a connection without an API client!");
        // Hands the client this connection as its IConnectionProxy. ExecuteInternalTaskAsync is
        // reachable through that interface.
        _apiClient.SetProxy(this);

        if (string.IsNullOrWhiteSpace(connectionId))
        {
            throw new ArgumentNullException(nameof(connectionId), "Cannot create a connection with an empty or null connection ID");
        }

        _connectionId = connectionId;
        _connectionString = connectionString;
        _connectionEstablishedTimestamp = DateTime.Now;

        // The factory runs on the first read of DataService, using the refreshInterval captured
        // from the constructor.
        _lazyDataService = new Lazy<IValueDataService>(() =>
        {
            _logger.Debug("Creating data service...");
            var valueDataService = _apiClient.CreateDataService(refreshInterval, _connectionId);

            // Notify data service with already received connection status event if it wasn't created at that time...
            if (_lazyDataServiceCachedConnectionStatusEvent != null)
            {
                valueDataService.NotifyObservers(_lazyDataServiceCachedConnectionStatusEvent);
                _lazyDataServiceCachedConnectionStatusEvent = null;
            }

            return valueDataService;
        });

        /* Register to events from apiClient and forward this event to external users */
        _apiClient.OnNewErrorLog += OnNewErrorLog;
        _apiClient.OnConnectionStatusChanged += OnApiClientConnectionStatusChanged;
        _apiClient.OnForcingEnabledChanged += OnApiClientForcingEnabledChanged;
        _apiClient.OnConfigurationChanged += OnApiClientConfigurationChanged;

        // Looks up the action for this connection ID and discards the result. CloseConnectionAsync
        // cancels that action and Dispose removes it, both under the same ID.
        _ = ActionManager.Instance.GetAction(ConnectionId);
    }

    public bool IsFeatureSupported(IBoilerApi.ApiFeature feature)
    {
        return _apiClient.IsFeatureSupported(feature);
    }

    public Task<PongResponse> PingAsync(PingRequest request)
    {
        // Every request method starts with this guard: after close or dispose the caller gets a
        // response with ConnectionClosed rather than an exception, even for a null request.
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new PongResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<PongResponse, PingRequest>(request);
    }

    /// <summary>
    /// OnUserChanged is raised after the request completes, whatever state the response carries. A
    /// subscriber's exception is logged and swallowed, so the caller still receives the response.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(LoginRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return new LoginResponse(ResponseStateCode.ConnectionClosed);
        }

        var response = await CheckConfigureAndEnqueueRequestAsync<LoginResponse, LoginRequest>(request).ConfigureAwait(false);
        
        try
        {
            OnUserChanged?.Invoke(ConnectionId);
        }
        catch (Exception e)
        {
            _logger.Error("An error occurred in on user changed event.", e);
        }

        return response;
    }

    /// <summary>
    /// Mirrors LoginAsync: OnUserChanged fires after the logout completes, and subscriber
    /// exceptions are only logged.
    /// </summary>
    public async Task<LogoutResponse> LogoutAsync(LogoutRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return new LogoutResponse(ResponseStateCode.ConnectionClosed);
        }

        var response = await CheckConfigureAndEnqueueRequestAsync<LogoutResponse, LogoutRequest>(request).ConfigureAwait(false);

        try
        {
            OnUserChanged?.Invoke(ConnectionId);
        }
        catch (Exception e)
        {
            _logger.Error("An error occurred in on user changed event.", e);
        }

        return response;
    }

    public Task<GetComponentsResponse> GetComponentsAsync(GetComponentsRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new GetComponentsResponse(ResponseStateCode.ConnectionClosed));
        }

        // The only request in this class run as BLOCKING; every other one uses the NON_BLOCKING
        // default of the helper.
        return CheckConfigureAndEnqueueRequestAsync<GetComponentsResponse, GetComponentsRequest>(request, RequestCommand.RunType.BLOCKING);
    }

    public Task<GetValuesResponse> GetValuesAsync(GetValuesRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new GetValuesResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<GetValuesResponse, GetValuesRequest>(request);
    }

    public Task<SetValueResponse> SetValueAsync(SetValueRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new SetValueResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<SetValueResponse, SetValueRequest>(request);
    }

    public Task<ForceValueResponse> ForceValueAsync(ForceValueRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new ForceValueResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<ForceValueResponse, ForceValueRequest>(request);
    }

    public Task<EnableForcingResponse> EnableForcingAsync(EnableForcingRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new EnableForcingResponse(ResponseStateCode.ConnectionClosed));
        }

        // Permission is checked locally before anything is enqueued, and only for activation. A
        // request with ActivateForcing false goes through at any permission. A user below
        // FORCING_ACTIVATE asking to activate gets InsufficientPermissions, and the client is
        // never contacted.
        var currentPermission = StatusInfo.CurrentPermission;
        if (request.ActivateForcing && currentPermission < RequiredPermission.FORCING_ACTIVATE)
        {
            _logger.Error($"[{nameof(BoilerConnection)}.{nameof(EnableForcingRequest)}] Insufficient user permission ({currentPermission}) to activate forcing.");
            return Task.FromResult(new EnableForcingResponse(ResponseStateCode.InsufficientPermissions));
        }

        return CheckConfigureAndEnqueueRequestAsync<EnableForcingResponse, EnableForcingRequest>(request);
    }
    public Task<GetLanguageFileResponse> GetLanguageFilesAsync(GetLanguageFileRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new GetLanguageFileResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<GetLanguageFileResponse, GetLanguageFileRequest>(request);
    }

    public Task<GetVersionsResponse> GetVersionsAsync(GetVersionsRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new GetVersionsResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<GetVersionsResponse, GetVersionsRequest>(request);
    }

    public Task<GetCustomerInfoResponse> GetCustomerInfoAsync(GetCustomerInfoRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new GetCustomerInfoResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<GetCustomerInfoResponse, GetCustomerInfoRequest>(request);
    }

    public Task<SetCustomerInfoResponse> SetCustomerInfoAsync(SetCustomerInfoRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new SetCustomerInfoResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<SetCustomerInfoResponse, SetCustomerInfoRequest>(request);
    }

    public Task<GetErrorLogsResponse> GetErrorLogsAsync(GetErrorLogsRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new GetErrorLogsResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<GetErrorLogsResponse, GetErrorLogsRequest>(request);
    }

    public Task<AcknowledgeErrorResponse> AcknowledgeErrorAsync(AcknowledgeErrorRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new AcknowledgeErrorResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<AcknowledgeErrorResponse, AcknowledgeErrorRequest>(request);
    }

    public Task<GetSystemDateTimeResponse> GetSystemDateTimeAsync(GetSystemDateTimeRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new GetSystemDateTimeResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<GetSystemDateTimeResponse, GetSystemDateTimeRequest>(request);
    }

    /// <summary>
    /// OnTimeChanged is raised after the request completes, even when the response reports failure.
    /// Subscriber exceptions are logged and not rethrown.
    /// </summary>
    public async Task<SetSystemDateTimeResponse> SetSystemDateTimeAsync(SetSystemDateTimeRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return new SetSystemDateTimeResponse(ResponseStateCode.ConnectionClosed);
        }

        var response = await CheckConfigureAndEnqueueRequestAsync<SetSystemDateTimeResponse, SetSystemDateTimeRequest>(request).ConfigureAwait(false);

        try
        {
            OnTimeChanged?.Invoke();
        }
        catch (Exception e)
        {
            _logger.Error($"[{nameof(BoilerConnection)}.{nameof(SetSystemDateTimeAsync)}] An exception occurred.", e);
        }

        return response;
    }

    public Task<ResetResponse> ResetAsync(ResetRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new ResetResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<ResetResponse, ResetRequest>(request);
    }

    public Task<SetBoilerLanguageResponse> SetBoilerLanguageAsync(SetBoilerLanguageRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new SetBoilerLanguageResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<SetBoilerLanguageResponse, SetBoilerLanguageRequest>(request);
    }

    public Task<RemoteControlResponse> RemoteControlAsync(RemoteControlRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new RemoteControlResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<RemoteControlResponse, RemoteControlRequest>(request);
    }

    public Task<TriggerFunctionResponse> TriggerFunctionAsync(TriggerFunctionRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new TriggerFunctionResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<TriggerFunctionResponse, TriggerFunctionRequest>(request);
    }

    public Task<SetBoilerReleaseCodeResponse> SetBoilerReleaseCodeAsync(SetBoilerReleaseCodeRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new SetBoilerReleaseCodeResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<SetBoilerReleaseCodeResponse, SetBoilerReleaseCodeRequest>(request);
    }

    public Task<GetSystemConfigurationResponse> GetSystemConfigurationAsync(GetSystemConfigurationRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new GetSystemConfigurationResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<GetSystemConfigurationResponse, GetSystemConfigurationRequest>(request);
    }

    public Task<SetSystemConfigurationResponse> SetSystemConfigurationAsync(SetSystemConfigurationRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new SetSystemConfigurationResponse(ResponseStateCode.ConnectionClosed));
        }

        return CheckConfigureAndEnqueueRequestAsync<SetSystemConfigurationResponse, SetSystemConfigurationRequest>(request);
    }

    public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission)
    {
        return _apiClient.IsValueVisible(valueDescriptor, filterPermission);
    }

    public void SetInitialConnectProcedureFinished()
    {
        _apiClient.SetInitialConnectProcedureFinished();
    }

    public string ConnectionId => _connectionId;

    public ConnectionStatus ConnectionStatus => _apiClient.ConnectionStatus;

    /// <summary>
    /// Explicit implementation, reachable only through an IConnectionProxy reference such as the
    /// one given to the client in the constructor. The closed response carries the request's TaskId
    /// so the caller can match it.
    /// </summary>
    Task<InternalTaskResponse> IConnectionProxy.ExecuteInternalTaskAsync(InternalTaskRequest request)
    {
        if (_isDisposed || _isClosed)
        {
            return Task.FromResult(new InternalTaskResponse(request.TaskId, ResponseStateCode.ConnectionClosed));
        }
        
        return CheckConfigureAndEnqueueRequestAsync<InternalTaskResponse, InternalTaskRequest>(request);
    }

    /// <summary>
    /// Marks the connection closed first, so requests started while closing get ConnectionClosed. A
    /// repeated call returns a completed task.
    /// </summary>
    Task IBoilerConnectionInternal.CloseConnectionAsync()
    {
        if (_isClosed)
        {
            return Task.CompletedTask;
        }

        _isClosed = true;

        /* Ensure forcing being disabled on connection closed */
        if (StatusInfo.IsForcingEnabled)
        {
            // Sent synchronously through ProcessRequest rather than the request queue, so it
            // finishes before the handlers are detached and the client is closed. A failure is
            // only logged and closing continues.
            var enableForcingResponse = (AbstractResponse)_apiClient.ProcessRequest(new EnableForcingRequest(false));
            if (!enableForcingResponse.WasSuccessful)
            {
                _logger.Warn($"[CloseConnectionAsync] Failed to reset forcing.");
            }
        }

        var connectionId = ConnectionId;
        // Cancels the action registered under this ID. The null-conditional call skips a missing
        // action.
        ActionManager.Instance.GetAction(connectionId)?.Cancel();

        var apiClient = _apiClient;
        // With no client there are no handlers to detach and nothing to close.
        if (apiClient == null)
        {
            return Task.CompletedTask;
        }

        // Detaching stops late client events from reaching this connection's subscribers once it
        // is closed.
        apiClient.OnConnectionStatusChanged -= OnApiClientConnectionStatusChanged;
        apiClient.OnNewErrorLog -= OnNewErrorLog;
        apiClient.OnForcingEnabledChanged -= OnApiClientForcingEnabledChanged;
        apiClient.OnConfigurationChanged -= OnApiClientConfigurationChanged;

        return apiClient.CloseAsync();
    }

    /// <summary>
    /// Repeated calls return at once. The data service is disposed only if it was created, because
    /// reading Value on an uncreated Lazy would build a service just to dispose it.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        var valueService = _lazyDataService is { IsValueCreated: true } ? _lazyDataService.Value : null;
        valueService?.SafeDispose();
        _lazyDataService = null;

        (_apiClient as IDisposable)?.SafeDispose();
        _apiClient = null;

        // Fire-and-forget: Dispose returns at once, and the action is removed 15 seconds later.
        // ConnectionId is a readonly field, so it stays valid after the fields above are cleared.
        // A failed removal is logged as a warning.
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(REMOVE_COMMUNICATOR_ACTION_DELAY_SEC)).ConfigureAwait(true);
            if (!ActionManager.Instance.RemoveAction(ConnectionId))
            {
                _logger.Warn("[BoilerConnection.Dispose] Failed to remove action.");
            }
        });
    }

    /// <summary>
    /// Shared path for every request. A null request throws here, but only after the closed guard
    /// in the caller has passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private async Task<TResponse> CheckConfigureAndEnqueueRequestAsync<TResponse, TRequest>(TRequest request, RequestCommand.RunType runType = RequestCommand.RunType.NON_BLOCKING)
        where TResponse : AbstractResponse
        where TRequest : AbstractRequest
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request), "Can't send null requests!");
        }

        // The request carries the client into RequestWrapper.RunCommandAsync, which itself
        // receives only the request, the connection ID and the run type.
        request.ApiClient = _apiClient;
        var result = await RequestWrapper.RunCommandAsync<TResponse>(request, ConnectionId, runType);

        // A null result is returned unchanged, without the cache key or debug flag.
        if (result != null)
        {
            result.MessageCacheKey = _apiClient.CacheKey;
            // Example: DebugMessage "x" at Integrator permission sets the flag to true. A blank
            // DebugMessage gives false at any permission.
            result.DoShowDebugMessage = !string.IsNullOrWhiteSpace(result.DebugMessage) && _apiClient.CurrentPermission >= MIN_PERMISSION_RESPONSE_DEBUG_MESSAGE;
        }

        return result;
    }

    /// <summary>
    /// Builds a new snapshot on every read and returns null once Dispose has cleared the client.
    /// Later changes to the client do not update an earlier snapshot.
    /// </summary>
    public ConnectionInfo ConnectionInfo => _apiClient == null ? null : new ConnectionInfo
    {
        BoilerId = _apiClient.BoilerInformation.BoilerId,
        ManufacturerId = _apiClient.BoilerInformation.ManufacturerId,
        BoilerSoftwareVersion = _apiClient.BoilerSoftwareVersion,
        ControllerType = _apiClient.ConnectedControllerType,
        ConnectionId = _connectionId,
        ConnectionString = _connectionString,
        ConnectedTimestamp = _connectionEstablishedTimestamp,
        BoilerPlantName = _apiClient.BoilerPlantName,
        BoilerType = _apiClient.BoilerType,
        TimeDifference = _apiClient.TimeDifference,
    };

    public CacheKey CacheKey => _apiClient.CacheKey;

    /// <summary>
    /// Also builds a new snapshot per read, but reads the client without a null check.
    /// </summary>
    public StatusInfo StatusInfo => new()
    {
        CurrentUser = _apiClient.CurrentUser,
        CurrentPermission = _apiClient.CurrentPermission,
        BoilerPlantStatusValue = _apiClient.BoilerPlantStatusValue,
        BoilerStatusValue = _apiClient.BoilerStatusValue,
        CurrentConnectionStatus = _apiClient.ConnectionStatus,
        IsForcingEnabled = _apiClient.IsForcingEnabled,
    };

    /// <summary>
    /// The first read creates the service through the factory in the constructor and replays any
    /// cached status event.
    /// </summary>
    public IValueDataService DataService => _lazyDataService.Value;

    private event EventHandler<NewErrorLogEventArgs> OnErrorLogReceivedEvent;

    event EventHandler<NewErrorLogEventArgs> IBoilerConnection.OnErrorLogReceived
    {
        add
        {
            lock (_objectLock)
            {
                OnErrorLogReceivedEvent += value;
            }
        }
        remove
        {
            lock (_objectLock)
            {
                OnErrorLogReceivedEvent -= value;
            }
        }
    }
    
    /// <summary>
    /// Stamps the connection ID and cache key, then raises the event with this connection as
    /// sender. The status, forcing and configuration events instead pass on the client's sender.
    /// </summary>
    private void OnNewErrorLog(object sender, NewErrorLogEventArgs eventArgs)
    {
        _logger.Debug("OnNewErrorLog: Received [" + eventArgs.Entry + "]");
        eventArgs.ConnectionId = ConnectionId;
        eventArgs.CacheKey = _apiClient.CacheKey;
        
        OnErrorLogReceivedEvent?.Invoke(this, eventArgs);
    }

    public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

    /// <summary>
    /// Null arguments are logged and dropped. Otherwise subscribers are notified first, and then
    /// the data service if it exists; if it does not, the event is cached for its creation.
    /// </summary>
    private void OnApiClientConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
    {
        if (e == null)
        {
            _logger.Error("Received null events args in OnApiClientConnectionStatusChanged");
            return;
        }

        e.ConnectionId = ConnectionId;
        
        OnConnectionStatusChanged?.Invoke(sender, e);

        if (_lazyDataService.IsValueCreated)
        {
            DataService?.NotifyObservers(e);
        }
        else
        {
            // Cache event and notify it with first instantiation of data service...
            _lazyDataServiceCachedConnectionStatusEvent = e;
        }
    }

    public event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;

    /// <summary>
    /// Forwarded unchanged. Unlike the other events, no connection ID is stamped on it.
    /// </summary>
    private void OnApiClientForcingEnabledChanged(object sender, ForcingEnabledChangedEventArgs e)
    {
        OnForcingEnabledChanged?.Invoke(sender, e);
    }

    public event Action<string> OnUserChanged;

    public event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

    /// <summary>
    /// Stamps the connection ID and the controller type. The controller type is read through
    /// ConnectionInfo, which builds a full snapshot for this one field.
    /// </summary>
    private void OnApiClientConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
    {
        e.ConnectionId = ConnectionId;
        e.ControllerType = ConnectionInfo.ControllerType;
        OnConfigurationChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Raised only by SetSystemDateTimeAsync. OnUserChanged is likewise raised only by LoginAsync
    /// and LogoutAsync.
    /// </summary>
    public event Action OnTimeChanged;

    public ILog ConnectionLogger => _logger;
}
