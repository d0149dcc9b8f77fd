/*
 * Sets up and tears down the client for a legacy boiler controller reached over a communication
 * medium. The constructor builds the shared context and the protocol API, then subscribes to its
 * connection status changes. The class exposes the connected boiler's state as properties and
 * events. Lists read from several threads are each paired with their own lock object. Changing the
 * permission rebuilds the available values once the connect has loaded them, and a parameter
 * update that arrives during the initial connect is checked only when that connect finishes.
 * CloseAsync stops timers, health checks and the link.
 */
using Common;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Legacy.Caching;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Service;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using Communication.Medium;
using log4net;
using Permission = Communication.Common.Api.Requests.Permission;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.Client;

/// <summary>
/// Core of the legacy client: construction, state, the <see cref="IApiClient"/> properties and
/// events, closing, and the routing of connection status changes. The connect steps are in
/// ApiClient.Connect.cs; the request handling in ApiClient.Requests.cs and the other partial files.
/// </summary>
internal sealed partial class ApiClient
{
    private const string INTERNAL_TASK_PARAM_CHECK_SW_VERSION = "checkSoftwareVersion";

    private readonly ILog _logger;
    private readonly Context _context;
    private Rs232ProtocolApi _internalApi;
    private LegacyCacheDao _cacheDao;
    private LegacyValueDataService _dataService;
    /// <summary>
    /// Created at declaration so SetProxy can pass an implementation along even before any connect
    /// has run.
    /// </summary>
    private ConnectionProxy _connectionProxy = new();
    private Timer _scheduleRoutineRequestsTimer;

    private List<IValue> _forcedValues;
    private readonly object _forcedValuesLock = new();

    /// <summary>
    /// Read by IsValueVisible under _boilerConfigurationLock; until it is loaded, null stands for
    /// an empty configuration.
    /// </summary>
    private IReadOnlyList<BoilerConfigurationEntry> _boilerConfiguration;
    private readonly object _boilerConfigurationLock = new();

    private IReadOnlyList<IValueDescriptor> _availableValueDescriptors;
    private readonly object _availableValuesDescriptorsLock = new();

    /// <summary>
    /// Starts at Everyone; the setter below decides whether a change also rebuilds the value list.
    /// </summary>
    private Permission _backingFieldCurrentPermission = Permission.Everyone;

    /// <summary>
    /// True until the first move to Connected has been seen; that one is the connect itself, not a
    /// reconnect.
    /// </summary>
    private bool _isInitialConnectedEvent = true;

    /// <summary>
    /// Explicit backing delegate behind the custom add/remove of OnNewErrorLog, so the class can
    /// raise the event through this field.
    /// </summary>
    private EventHandler<NewErrorLogEventArgs> OnNewErrorLogEventHandler;

    public ApiClient(ICommunicationAdapter medium, BoilerControllerType controllerType, ILog logger)
    {
        // A null logger falls back to the default, and the context is built with that same logger.
        _logger = logger ?? Logging.Logger.Default();
        ConnectedControllerType = controllerType;
        _context = new Context(controllerType, _logger);
        // A null medium throws here, before any handler is attached; subscribing after
        // construction routes every status change of the protocol API to
        // OnInternalApiConnectionStatusChanged.
        _internalApi = new Rs232ProtocolApi(medium ?? throw new ArgumentNullException(nameof(medium)), this, _context);
        _internalApi.OnConnectionStatusChanged += OnInternalApiConnectionStatusChanged;
        InitializeBoilerStatusValueDescriptors();
    }

    public event EventHandler<NewErrorLogEventArgs> OnNewErrorLog
    {
        add => OnNewErrorLogEventHandler += value;
        remove => OnNewErrorLogEventHandler -= value;
    }

    public event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;

    public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

    public event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

    public Version BoilerSoftwareVersion => _context.ConnectedBoilerVersion;

    public BoilerInformation BoilerInformation { get; private set; }

    public User CurrentUser => new(CurrentPermission);

    /// <summary>
    /// Changing the permission after the connect rebuilds the list of available values, since
    /// visibility depends on it.
    /// </summary>
    public Permission CurrentPermission
    {
        get => _backingFieldCurrentPermission;
        private set
        {
            // Assigning the same permission returns early, so no needless rebuild runs.
            if (_backingFieldCurrentPermission == value)
            {
                return;
            }

            _backingFieldCurrentPermission = value;
            // Before the connect has filled the descriptors and the cache DAO, only the field is
            // stored; afterwards the rebuild runs at once and cannot be cancelled.
            if (_availableValueDescriptors != null && _cacheDao != null)
            {
                UpdateAvailableValuesList(CancellationToken.None);
            }
        }
    }

    public IValueDescriptor BoilerPlantStatusValue { get; private set; }

    public IValueDescriptor BoilerStatusValue { get; private set; }

    public Variant<IValueDescriptor, string> BoilerPlantName { get; private set; }

    public BoilerControllerType ConnectedControllerType { get; }

    /// <summary>
    /// A new client reports Connecting until the first status change arrives.
    /// </summary>
    public ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.Connecting;

    public bool IsForcingEnabled { get; private set; }

    public BoilerTypeInfo BoilerType { get; private set; }

    public TimeSpan TimeDifference => _context.TimeDifference;

    public CacheKey CacheKey { get; private set; }

    Task<ConnectResultCode> IApiClient.ConnectAsync(ConnectArguments arguments, CancellationToken cancellationToken, EventHandler<ConnectProgressEventArgs> progressEventHandler)
    {
        // The interface order of the arguments differs from the class method, so they are
        // reordered here.
        return ConnectAsync(progressEventHandler, arguments, cancellationToken);
    }

    void IApiClient.SetProxy(IConnectionProxy connectionProxy)
    {
        _connectionProxy?.SetProxyImplementation(connectionProxy);
    }

    /// <summary>
    /// Called by the connection once it has finished its own part of the connect (language file,
    /// registration). A parameter update received meanwhile is checked now.
    /// </summary>
    public void SetInitialConnectProcedureFinished()
    {
        bool checkConfiguration;
        // Reading the state and setting Finished under one lock means a parameter update flagged
        // by another thread falls either before the check or after Finished, and is never lost.
        lock (_context.SyncRoot)
        {
            checkConfiguration = _context.InitialConnectStatus == InitialConnectStates.StartedReceivedParameterUpdate;
            _context.InitialConnectStatus = InitialConnectStates.Finished;
        }

        if (checkConfiguration)
        {
            // Scheduled outside the lock, so the check does not run while SyncRoot is held.
            ScheduleCheckForUpdatedConfiguration(true, false);
        }
    }

    public bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null)
    {
        IReadOnlyList<BoilerConfigurationEntry> configurationCodes;
        lock (_boilerConfigurationLock)
        {
            // A snapshot taken under the lock; the visibility check then runs without holding it.
            configurationCodes = _boilerConfiguration ?? new List<BoilerConfigurationEntry>(0);
        }

        // With no filter permission given, the current permission is used. For example, passing
        // null with CurrentPermission at Everyone checks visibility for Everyone.
        return ComponentVisibilityUtil.IsComponentValueVisible(valueDescriptor,
            new VisibilityCheckParams(filterPermission ?? CurrentPermission, configurationCodes));
    }

    /// <summary>
    /// Stops the routine requests and the health checks and closes the link; the client is
    /// disposed separately.
    /// </summary>
    public Task CloseAsync()
    {
        lock (_context.SyncRoot)
        {
            // Uses the same lock as SetInitialConnectProcedureFinished, so the two updates to the
            // connect state never interleave.
            _context.InitialConnectStatus = InitialConnectStates.Stopped;
        }

        // Both Infinite values stop the timer without disposing it.
        _scheduleRoutineRequestsTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _internalApi?.EnableHealthChecksAndNewErrorLogsTrigger(false);
        _internalApi?.Close();
        _dataService?.SafeDispose();
        // Cleared after disposal, so a second CloseAsync skips the data service.
        _dataService = null;
        // Every step runs synchronously; the task is returned already completed.
        return Task.CompletedTask;
    }
}
