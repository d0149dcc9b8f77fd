using System;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.Pairing;
using Communication.REST.RestApi.Shared;
using Communication.REST.Security;
using Communication.REST.Service;
using Communication.REST.Utils;
using Communication.REST.WebSocket;
using log4net;
using Communication.REST.State.States;
using Communication.Common.Caching;
using Communication.Common.State;
using User = Communication.Common.Api.Requests.Login.User;

namespace Communication.REST.State
{
    /// <summary>
    /// Holds the per-session state of one connection and raises status, configuration and forcing
    /// events for it.
    /// </summary>
    internal class Context : AbstractContext, IDisposable
    {
        #region Fields

        private readonly object                         _userCredentialsLock = new();
        private LoginCredentials                        _userCredentials;
        private IContextManager                         _contextManager;
        private readonly object                         _lastConnectionStatusLock = new();
        private ConnectionStatus                        _lastConnectionStatus;
        private double                                  _lastConnectionStatusHealth;
        private bool                                    _backingFieldIsForcingEnabled;
        #endregion

        #region Properties

        public static TimeSpan                          TimeDifference { get; set; } = TimeSpan.Zero;

        public SessionCache                             Cache { get; } = new();

        /// <summary>
        /// Gets or sets the <see cref="ConnectArguments"/> to be used for reconnection attempts.
        /// </summary>
        public ConnectArguments                         ReconnectArgumentsBase { get; set; }

        public TrainingCenterType                       TrainingCenterBackend { get; set; }

        public string                                   DeviceId { get; set; }

        public Common.Api.Requests.Login.User           CurrentUser { get; set; }

        public Permission?                              CurrentUserPermission => CurrentUser?.CurrentPermission;

        public Common.Data.Version                      BoilerSoftwareVersion { get; set; }

        public BoilerInformation                        BoilerInformation { get; set; } = new();

        public IRestApi                                 RestApiImpl { get; set; }

        public IModelApiProtocol                        ModelApiImpl { get; set; }

        /// <summary>
        /// Gets or sets the web socket service data.
        /// </summary>
        public WebSocketEndpointInfo                    WebSocketEndpointInfo { get; set; }

        /// <summary>
        /// Gets or sets the web socket service.
        /// </summary>
        public WebSocketWrapper                         WebSocket { get; set; }

        /// <summary>
        /// Gets or sets the control value data service.
        /// </summary>
        public DataService                              DataService { get; set; }

        public IRemoteCertificateValidator              RemoteCertificateValidator { get; }

        public IValueDescriptor                         BoilerStatusValueDescriptor { get; set; }

        public Variant<IValueDescriptor, string>        BoilerPlantName { get; set; }

        public bool                                     IsForcingEnabled
        {
            get => _backingFieldIsForcingEnabled;
            set
            {
                // The event fires only on a real change, so setting the same value twice stays
                // silent.
                if (_backingFieldIsForcingEnabled == value)
                {
                    return;
                }

                _backingFieldIsForcingEnabled = value;
                // Handlers run on the setter's thread and outside any lock.
                OnForcingEnabledChanged?.Invoke(this, new(value));
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of the class <see cref="Context"/>.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public Context(ILog logger) : base(logger)
        {
            RemoteCertificateValidator = new RemoteCertificateValidator(Logger);
            // The context subscribes to its own event; Dispose removes this handler again.
            OnConnectionStatusChanged += OnConnectionStatusChangedHandler;
        }
        #endregion

        #region Events

        /// <summary>
        /// Occurs when the connection status of the context changed.
        /// </summary>
        public event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

        /// <summary>
        /// Occurs when the connection configuration changed.
        /// </summary>
        public event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

        /// <summary>
        /// Occurs when shutdown-forcing setting changed.
        /// </summary>
        public event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;

        #endregion

        #region Methods
        public CacheKey GetCacheKey()
        {
            return new CacheKey(
                global::Common.BoilerControllerType.greenAPiV2,
                BoilerInformation.ManufacturerId,
                false);
        }

        /// <summary>
        /// Saves the user credentials.
        /// Only external credentials are saved.
        /// </summary>
        /// <param name="credentials"><see cref="LoginCredentials"/> for the current session, or null to overwrite the saved credentials.</param>
        public void SaveUserCredentials(LoginCredentials credentials)
        {
            // Pairing credentials are never stored, and the saved credentials are left as they are
            // rather than cleared.
            if (credentials is { Type: LoginCredentials.CredentialsType.Pairing })
            {
                // NOSONAR: Don't save pairing credentials
                return;
            }

            // A clone is stored so the caller can dispose or change its own object without
            // affecting the session copy.
            LoginCredentials localCredentials = (LoginCredentials)credentials?.Clone();
            LoginCredentials oldCredentials;

            lock (_userCredentialsLock)
            {
                oldCredentials = _userCredentials;
                // Only the swap is locked; the old credentials are disposed outside the lock so a
                // slow Dispose doesn't block readers.
                _userCredentials = localCredentials;
            }

            // Dispose "old" credentials as a new ones are injected.
            try
            {
                (oldCredentials as IDisposable)?.Dispose();
            }
            catch (Exception)
            {
                // NOSONAR; We don't care
            }
        }

        /// <summary>
        /// Gets the cloned user credentials of the current session.
        /// </summary>
        /// <returns>The saved user credentials.</returns>
        public LoginCredentials GetSavedUserCredentials()
        {
            lock (_userCredentialsLock)
            {
                // Each call hands out a new clone, so the caller owns it and must dispose it if it
                // is disposable.
                return (LoginCredentials)_userCredentials?.Clone();
            }
        }

        /// <summary>
        /// Sets the context manager of the current session.
        /// It will be used to forward received events to the user interface.
        /// </summary>
        /// <param name="contextManager">The context manager.</param>
        public void SetContextManager(IContextManager contextManager)
        {
            _contextManager = contextManager;
        }

        /// <summary>
        /// Posts an event to the context manager.
        /// To forward it to the user interface.
        /// </summary>
        /// <param name="eventToPost">An event to post.</param>
        /// <returns><c>Context manager</c> accepted/declined the event.</returns>
        public bool PostEvent(Event eventToPost)
        {
            // The field is copied to a local once so a concurrent Dispose setting it to null
            // cannot act between the check and the call.
            IContextManager contextManager = _contextManager;

            if (contextManager is null)
            {
                Logger.Warn($"[{nameof(Context)}.{nameof(PostEvent)}] Manager was null. Event '{eventToPost}' is not posted.");
                return false;
            }

            return contextManager.PostEvent(eventToPost);
        }

        public (ConnectionStatus status, double health) GetConnectionStatus()
        {
            lock (_lastConnectionStatusLock)
            {
                return (_lastConnectionStatus, _lastConnectionStatusHealth);
            }
        }

        /// <summary>
        /// Updates the connection status.
        /// Raises the <see cref="OnConnectionStatusChanged"/> event, if the values changed.
        /// </summary>
        /// <param name="status">The connection status.</param>
        /// <param name="health">Health value between <see cref="ConnectionQualityHelper.HEALTH_MIN"/> and <see cref="ConnectionQualityHelper.HEALTH_MAX"/>.</param>
        /// <param name="doLogEvent">Determines if the connection status should be logged with info-level.</param>
        public void UpdateConnectionStatus(ConnectionStatus status, double health, bool doLogEvent = true)
        {
            bool hasChanges;

            lock (_lastConnectionStatusLock)
            {
                // A health change of 0.1 or less with the same status counts as no change; the new
                // values are still stored, so slow drift can go unreported.
                hasChanges = _lastConnectionStatus != status || Math.Abs(_lastConnectionStatusHealth - health) > 0.1f;
                _lastConnectionStatus = status;
                _lastConnectionStatusHealth = health;
            }

            // The event is raised outside the lock so handlers may call GetConnectionStatus
            // without deadlocking.
            if (hasChanges)
            {
                if (doLogEvent)
                {
                    Logger.Info($"[{nameof(Context)}.{nameof(UpdateConnectionStatus)}] Status={status}, health={health:N1}");
                }

                var e = new ConnectionStatusChangedEventArgs(status, health);
                OnConnectionStatusChanged?.Invoke(this, e);
            }
        }

        public void ReportResponseStatusCode(StatusCode responseStatusCode)
        {
            IContextManager manager = _contextManager;

            if (manager is null)
            {
                Logger.Warn($"[{nameof(Context)}.{nameof(ReportResponseStatusCode)}] Context manager was null. Status code ignored.");
                return;
            }

            manager.ReportResponseStatusCode(responseStatusCode);
        }

        public static IPairingInfoDao GetPairingInfoDao(bool isReadOnly = false)
        {
            return new PairingInfoDao(isReadOnly);
        }

        public void RaiseOnConfigurationChanged(ConfigurationChangedEventArgs eventArgs)
        {
            if (eventArgs is null)
            {
                throw new ArgumentNullException(nameof(eventArgs));
            }

            OnConfigurationChanged?.Invoke(this, eventArgs);
        }



        public void Dispose()
        {
            // Credentials are disposed but the field is kept, so GetSavedUserCredentials after
            // Dispose clones an already disposed object.
            lock (_userCredentialsLock)
            {
                (_userCredentials as IDisposable)?.Dispose();
            }

            _contextManager = null;
            DataService = null;
            RestApiImpl = null;
            ModelApiImpl = null;
            WebSocket = null;
            ReconnectArgumentsBase = null;

            // The caches are cleared so no language or UI structure data outlives the session.
            Cache.UpdateLanguageFileCache(null);
            Cache.UpdateUiStructureCache(this, null);

            OnConnectionStatusChanged -= OnConnectionStatusChangedHandler;
        }
        #endregion
    }
}
