/*
 * Drives the window title bar: it shows the signed-in user of the selected live data source, a
 * summary of automatic trend exports and the OPC UA server status, and offers commands for
 * sign-off, user change, dialogs and window control. OnResumeAsync subscribes to connection,
 * export-manager and OPC manager events and seeds state from their current values, and
 * OnSuspendAsync undoes each step and clears the state. Auto-export state is held twice:
 * _internalExportStates feeds the two summary flags, while AutoExportStates holds one item view
 * model per export for the UI. Each collection has its own lock, and edits to the UI collection
 * that start in event handlers are marshalled to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Common;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Plugin.OPC.Server;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Properties;
using Visualization.App.Annotations;
using Visualization.App.ViewModel.Dialog.Connections;
using Visualization.App.ViewModel.Dialog.Fdb;
using Visualization.App.View.Helper.ValueConverters;

namespace Visualization.App.ViewModel.TitleBar
{
    /// <summary>
    /// Has no public constructor arguments and resolves every collaborator from SimpleIoc.Default
    /// when it is needed, so the required services must be registered before this view model is
    /// resumed or any command runs.
    /// </summary>
    internal class TitleBarViewModel : BaseViewModel
    {
        /// <summary>
        /// The source whose user is shown. Only UpdateSourceAndUserInfo writes it, and the
        /// sign-off, change-user, FDB upload and user-changed paths look up their connection
        /// through its SourceId.
        /// </summary>
        private AbstractDataSourceInfo _selectedSourceInfo;

        private Permission _backingFieldUserPermission;
        private string _backingFieldUserName;
        private string _backingFieldUserDetails;
        private bool _backingFieldHasUserInformation;
        private bool _backingFieldIsAnyAutoExportEnabled;
        private bool _backingFieldIsAnyAutoExportEnabledByUser;
        private bool _backingFieldIsOpcUaServerEnabled;
        private long _backingFieldOpcUaClientsCount;
        private bool _backingFieldHasOpcUaConfigurationError;

        /// <summary>
        /// Guards AutoExportStates. It is also registered with WPF collection synchronization, so
        /// bindings take the same lock while they enumerate the collection.
        /// </summary>
        private readonly object _autoExportStatesLock = new object();
        /// <summary>
        /// Raw export states that back IsAnyAutoExportEnabled and IsAnyAutoExportEnabledByUser. An
        /// updated state replaces any entry with the same SourceId, and a removed state deletes it,
        /// matching by ordinal comparison.
        /// </summary>
        private readonly List<AutoExportState> _internalExportStates = new List<AutoExportState>();

        /// <summary>
        /// Guards _internalExportStates and the recomputation of the two summary flags.
        /// </summary>
        private readonly object _internalExportStatesLock = new object();

        /// <summary>
        /// Item view models shown in the UI. Items are added and removed only inside
        /// ExecuteOnUiThread callbacks while _autoExportStatesLock is held, and each item is
        /// resumed after it is added and suspended after it is removed.
        /// </summary>
        public ObservableCollection<AutoExportStateItemViewModel> AutoExportStates { get; } =
            new ObservableCollection<AutoExportStateItemViewModel>();

        /// <summary>
        /// Child view model whose lifecycle follows this one: OnResumeAsync and OnSuspendAsync
        /// forward to it.
        /// </summary>
        public FdbRequestQueueViewModel FdbMenuViewModel { get; } = new FdbRequestQueueViewModel();

        #region Constructor

        public TitleBarViewModel() : base(null)
        {
            // EnableCollectionSynchronization is called on the UI thread, which WPF expects when
            // it registers the lock it will use for binding reads of the collection.
            ExecuteOnUiThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(AutoExportStates, _autoExportStatesLock);
            });

            // The registered service is cast to the concrete manager. If the registration is
            // another implementation, the cast yields null and no error handler is set.
            Model.TrendSystem.Manager.AutoTrendExportManager autoTrendExportManager =
                SimpleIoc.Default.GetInstance<IAutoTrendExportManager>() as AutoTrendExportManager;
            if (autoTrendExportManager != null)
            {
                // Hands this view model to the export manager as its error handler.
                autoTrendExportManager.ErrorHandler = this;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Order matters. User info and OPC values are refreshed first, then the export snapshot is
        /// read and the change handler attached. UpdateSourceAndUserInfo re-applies whatever source
        /// is stored; after a suspend that is null until the owner selects a source again.
        /// </summary>
        public override async Task OnResumeAsync()
        {
            LogOnResume();
            UpdateSourceAndUserInfo(_selectedSourceInfo);
            SubscribeToOpcUaServerEvents(true);
            await FdbMenuViewModel.OnResumeAsync();

            IAutoTrendExportManager trendExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            // The snapshot seeds both collections, and later additions, updates and removals
            // arrive through AutoExportManagerOnAutoExportStateChanged.
            IReadOnlyList<AutoExportState> currentExportStates = trendExportManager.GetCurrentAutoExportStates();
            trendExportManager.OnAutoExportStateChanged += AutoExportManagerOnAutoExportStateChanged;

            if (currentExportStates != null && currentExportStates.Count > 0)
            {
                var createdViewModels = new List<AutoExportStateItemViewModel>();
                // The item view models are created and added under the lock on the UI thread but
                // gathered into a local list. Their OnResumeAsync is awaited afterwards because C#
                // does not allow an await inside a lock statement.
                await
                    ExecuteOnUiThreadAsync(() =>
                    {
                        lock (_autoExportStatesLock)
                        {
                            foreach (var exportState in currentExportStates)
                            {
                                var newViewModel = new AutoExportStateItemViewModel(exportState.SourceInfo);
                                AutoExportStates.Add(newViewModel);
                                createdViewModels.Add(newViewModel);
                            }
                        }
                    }).ConfigureAwait(true);

                foreach (var viewModel in createdViewModels)
                {
                    await viewModel.OnResumeAsync();
                }

                // UpdateOverallAutoExportState takes the same lock again. Monitor locks are
                // re-entrant on one thread, so the nested lock does not block.
                lock (_internalExportStatesLock)
                {
                    _internalExportStates.AddRange(currentExportStates);
                    UpdateOverallAutoExportState();
                }
            }
        }

        /// <summary>
        /// Mirrors OnResumeAsync. It clears user info and drops the connection subscription,
        /// detaches the OPC and export handlers, then empties both export collections so no stale
        /// items remain for the next resume.
        /// </summary>
        public override async Task OnSuspendAsync()
        {
            LogOnSuspend();
            UpdateSourceAndUserInfo(null);
            SubscribeToOpcUaServerEvents(false);
            await FdbMenuViewModel.OnSuspendAsync();

            IAutoTrendExportManager trendExportManager = SimpleIoc.Default.GetInstance<IAutoTrendExportManager>();
            trendExportManager.OnAutoExportStateChanged -= AutoExportManagerOnAutoExportStateChanged;

            // Clearing the list and recomputing gives false for both flags, because Any on an
            // empty list is false.
            lock (_internalExportStatesLock)
            {
                _internalExportStates.Clear();
                UpdateOverallAutoExportState();
            }

            // The items are copied and the collection cleared under the lock, and only then
            // suspended one by one outside it, since their OnSuspendAsync is awaited.
            await ExecuteOnUiThreadAsync(async () =>
            {
                List<AutoExportStateItemViewModel> modelsToSuspend;

                lock (_autoExportStatesLock)
                {
                    modelsToSuspend = AutoExportStates.ToList();
                    AutoExportStates.Clear();
                }

                foreach (var viewModel in modelsToSuspend)
                {
                    await viewModel.OnSuspendAsync();
                }
            }).ConfigureAwait(true);
        }

        #endregion

        /// <summary>
        /// The setter also raises UserNameAndPermission, because that display text is derived from
        /// this value.
        /// </summary>
        public Permission UserPermission
        {
            get { return _backingFieldUserPermission; }
            private set
            {
                if (_backingFieldUserPermission == value)
                {
                    return;
                }

                _backingFieldUserPermission = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(UserNameAndPermission));
            }
        }

        /// <summary>
        /// Like UserPermission, a change here also refreshes the combined UserNameAndPermission
        /// text.
        /// </summary>
        public string UserName
        {
            get { return _backingFieldUserName; }
            private set
            {
                if (_backingFieldUserName == value)
                {
                    return;
                }

                _backingFieldUserName = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(UserNameAndPermission));
            }
        }

        /// <summary>
        /// Combines the name and the localized permission, both trimmed. Example: "Operator" and
        /// "Service" give "Operator (Service)". When the name was filled from the permission label
        /// (for example "Expert" and "expert"), the case-insensitive match returns "Expert" only
        /// once. An empty name returns the permission alone, and an empty permission returns the
        /// name.
        /// </summary>
        public string UserNameAndPermission
        {
            get
            {
                string userName = (UserName?.Trim()) ?? string.Empty;
                // Converts the enum to its localized text through the shared converter. A null
                // result from any step becomes an empty string, so the comparisons below never see
                // null.
                string userPermission = (EnumToLocalizedStringConverter.INSTANCE.Convert(UserPermission, typeof(string),
                    null, CultureInfo.CurrentUICulture)?.ToString()?.Trim()) ?? string.Empty;
                if (userName.Equals(userPermission, StringComparison.InvariantCultureIgnoreCase))
                {
                    return userName;
                }

                bool isUserNameMissing = string.IsNullOrWhiteSpace(userName);
                bool isPermissionMissing = string.IsNullOrWhiteSpace(userPermission);

                if (!(isUserNameMissing || isPermissionMissing))
                {
                    return userName + " (" + userPermission + ")";
                }

                if (!isUserNameMissing)
                {
                    return userName;
                }

                return userPermission;
            }
        }

        public string UserDetails
        {
            // Returns an empty string instead of null, so bindings always get a string.
            get { return _backingFieldUserDetails ?? string.Empty; }
            private set
            {
                if (_backingFieldUserDetails == value)
                {
                    return;
                }

                _backingFieldUserDetails = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True only after UpdateUserProperties has received a live connection, and false whenever
        /// the user fields are reset.
        /// </summary>
        public bool HasUserInformation
        {
            get { return _backingFieldHasUserInformation; }
            private set
            {
                if (_backingFieldHasUserInformation == value)
                {
                    return;
                }

                _backingFieldHasUserInformation = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True when at least one tracked export state has IsEnabled set, as recomputed by
        /// UpdateOverallAutoExportState.
        /// </summary>
        public bool IsAnyAutoExportEnabled
        {
            get { return _backingFieldIsAnyAutoExportEnabled; }
            private set
            {
                if (_backingFieldIsAnyAutoExportEnabled == value)
                {
                    return;
                }

                _backingFieldIsAnyAutoExportEnabled = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// True when at least one tracked export state has IsEnabledByUser set. It is computed
        /// separately from IsAnyAutoExportEnabled, so the two flags can differ.
        /// </summary>
        public bool IsAnyAutoExportEnabledByUser
        {
            get { return _backingFieldIsAnyAutoExportEnabledByUser; }
            private set
            {
                if (_backingFieldIsAnyAutoExportEnabledByUser == value)
                {
                    return;
                }

                _backingFieldIsAnyAutoExportEnabledByUser = value;
                RaisePropertyChanged();
            }
        }

        public bool IsOpcUaServerEnabled
        {
            get { return _backingFieldIsOpcUaServerEnabled; }
            private set
            {
                if (_backingFieldIsOpcUaServerEnabled == value)
                {
                    return;
                }

                _backingFieldIsOpcUaServerEnabled = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The setter also raises OpcUaTooltip, because the tooltip embeds the client count.
        /// </summary>
        public long OpcUaClientsCount
        {
            get { return _backingFieldOpcUaClientsCount; }
            private set
            {
                if (_backingFieldOpcUaClientsCount == value)
                {
                    return;
                }

                _backingFieldOpcUaClientsCount = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(OpcUaTooltip));
            }
        }

        /// <summary>
        /// Rebuilt on every read. The first line formats the localized connected-clients text with
        /// the count using the invariant culture. If there is a configuration error, it adds a
        /// blank line, the error text, and one "- name" line per affected source. Example: 2
        /// clients and errors on two sources give the count line, an empty line, the error text and
        /// two bullet lines.
        /// </summary>
        public string OpcUaTooltip
        {
            get
            {
                var tooltip = new StringBuilder();
                tooltip.Append(string.Format(CultureInfo.InvariantCulture,
                    ViewLocalizationManager.Instance.TXT_HINT_OPC_CONNECTED,
                    OpcUaClientsCount));

                if (HasOpcUaConfigurationError)
                {
                    tooltip.AppendLine();
                    tooltip.AppendLine();
                    tooltip.Append(ViewLocalizationManager.Instance.TXT_HINT_OPC_CONFIG_ERROR);

                    // Enumerates the lazy iterator, which queries the OPC and data source managers
                    // each time the tooltip is read.
                    foreach (var connectionName in GetConnectionNamesForOpcErrorNodes())
                    {
                        tooltip.AppendLine();
                        tooltip.Append("- ");
                        tooltip.Append(connectionName);
                    }
                }

                return tooltip.ToString();
            }
        }

        /// <summary>
        /// Determines whether there is a problem with the OPC nodes meaning at least one source does not contain a static variable that was configured.
        /// </summary>
        public bool HasOpcUaConfigurationError
        {
            get { return _backingFieldHasOpcUaConfigurationError; }
            // Also raises OpcUaTooltip, since the tooltip's error section depends on this flag.
            private set
            {
                if (_backingFieldHasOpcUaConfigurationError == value)
                {
                    return;
                }

                _backingFieldHasOpcUaConfigurationError = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(OpcUaTooltip));
            }
        }

        #region Commands

        /// <summary>
        /// Each command is created lazily on first access and cached in its field, so bindings
        /// always receive the same instance.
        /// </summary>
        public IAsyncCommand SignOffUserCommand
        {
            get
            {
                return _signOffUserCommand ??
                       (_signOffUserCommand = new AsyncCommand(async () =>
                                                         {
                                                             IBoilerConnectionsManager manager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
                                                             // Resolves the live connection of the selected
                                                             // source. If the manager has none, the command ends
                                                             // without logging out.
                                                             IBoilerConnection conn = manager.GetConnection(_selectedSourceInfo.SourceId);
                                                             if (conn == null)
                                                             {
                                                                 return;
                                                             }

                                                             IConnectionEstablishmentModel model = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();
                                                             // Logs out with no cancellation.
                                                             // ConfigureAwait(false) is fine here because nothing
                                                             // after the await touches the UI.
                                                             await model.LogoutUserAsync(conn, CancellationToken.None).ConfigureAwait(false);
                                                         }, this));
            }
        }

        public IAsyncCommand ChangeUserCommand
        {
            get
            {
                return _changeUserCommand ??
                       (_changeUserCommand = new AsyncCommand(async () =>
                                                        {
                                                            // Works like sign-off: if no connection is found for
                                                            // the selected source, no dialog is shown.
                                                            IBoilerConnection conn = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(_selectedSourceInfo.SourceId);
                                                            if (conn == null)
                                                            {
                                                                return;
                                                            }

                                                            var dialogVm = new ChangeUserDialogViewModel(conn);
                                                            // ConfigureAwait(true) resumes on the UI thread
                                                            // after the dialog closes.
                                                            await DialogController.ShowDialogAsync(dialogVm).ConfigureAwait(true);
                                                        }, this));
            }
        }

        public IAsyncCommand ApplicationMinimizeCommand
        {
            get
            {
                return _backingFieldApplicationMinimizeCommand ??
                       (_backingFieldApplicationMinimizeCommand = new AsyncCommand(() =>
                                                                {
                                                                    // Guards against a missing main window, for example
                                                                    // during startup or shutdown.
                                                                    if (Application.Current.MainWindow != null)
                                                                    {
                                                                        Application.Current.MainWindow.WindowState = WindowState.Minimized;
                                                                    }
                                                                }, this));
            }
        }

        public IAsyncCommand ApplicationMaximizeOrRestoreCommand
        {
            get
            {
                return _backingFieldApplicationMaximizeCommand ?? (_backingFieldApplicationMaximizeCommand = new AsyncCommand(() =>
                                                               {
                                                                   Window mainWnd = Application.Current.MainWindow;
                                                                   // Toggles the window state: Normal becomes
                                                                   // Maximized, and any other state, including
                                                                   // Minimized, goes back to Normal.
                                                                   if (mainWnd != null && mainWnd.WindowState == WindowState.Normal)
                                                                   {
                                                                       Application.Current.MainWindow.WindowState =
                                                                           WindowState.Maximized;
                                                                   }
                                                                   else
                                                                   {
                                                                       if (Application.Current.MainWindow !=
                                                                           null)
                                                                       {
                                                                           Application.Current.MainWindow.WindowState =
                                                                               WindowState.Normal;
                                                                       }
                                                                   }
                                                               }, this));
            }
        }

        public IAsyncCommand ApplicationCloseCommand
        {
            get
            {
                return _backingFieldApplicationCloseCommand ??
                       (_backingFieldApplicationCloseCommand = new AsyncCommand(() =>
                                                             {
                                                                 // Logs the close request before closing the main
                                                                 // window.
                                                                 Logger.Info("[TitleBarViewModel.ApplicationCloseCommand]");
                                                                 if (Application.Current.MainWindow != null)
                                                                 {
                                                                     Application.Current.MainWindow.Close();
                                                                 }
                                                             }, this));
            }
        }

        public IAsyncCommand OpenRequestSystemConfigurationDialogCommand
        {
            get
            {
                return _openRequestSystemConfigurationDialogCommand ?? (
                    _openRequestSystemConfigurationDialogCommand = new AsyncCommand(async () =>
                        {
                            // The dialog view model is disposed in the finally block, so it is
                            // released even if showing the dialog throws.
                            var dialogVm = new SystemConfigurationRequestDialogViewModel(null);
                            try
                            {
                                await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialogVm).ConfigureAwait(false);
                            }
                            finally
                            {
                                dialogVm?.Dispose();
                            }
                        }, this));
            }
        }

        public IAsyncCommand OpenUploadToFdbCommand
        {
            get
            {
                return _openUploadToFdbCommand ?? (_openUploadToFdbCommand = new AsyncCommand(async () =>
                        {
                            string connectionIdForHighlight = null;
                            AbstractDataSourceInfo selectedInfo = _selectedSourceInfo;
                            if (selectedInfo != null)
                            {
                                // Only a live source passes its SourceId as the connection to
                                // highlight. Any other source type, or no selection, passes null.
                                connectionIdForHighlight = selectedInfo.SourceType == DataSourceType.Live ? selectedInfo.SourceId : null;
                            }

                            var dialogVm = FdbFileUploadDialogViewModel.CreateForGenericMultiUpload(connectionIdForHighlight, null);
                            try
                            {
                                await SimpleIoc.Default.GetInstance<IDialogController>().ShowDialogAsync(dialogVm).ConfigureAwait(false);
                            }
                            finally
                            {
                                dialogVm?.Dispose();
                            }
                        }, this));
            }
        }

        public IAsyncCommand ShowSettingsCommand
        {
            get
            {
                return _backingFieldShowSettingsCommand ??
                       (_backingFieldShowSettingsCommand = new AsyncCommand(() => { OnSettingsButtonPressed?.Invoke(); },
                                                                            this));
            }
        }

        #endregion

        private IAsyncCommand _signOffUserCommand;
        private IAsyncCommand _changeUserCommand;
        private IAsyncCommand _backingFieldApplicationMinimizeCommand;
        private IAsyncCommand _backingFieldApplicationMaximizeCommand;
        private IAsyncCommand _backingFieldApplicationCloseCommand;
        private IAsyncCommand _openRequestSystemConfigurationDialogCommand;
        private IAsyncCommand _openUploadToFdbCommand;
        private IAsyncCommand _backingFieldShowSettingsCommand;

        /// <summary>
        /// Raised by ShowSettingsCommand so the owner can open the settings view.
        /// </summary>
        public event Action OnSettingsButtonPressed;

        /// <summary>
        /// Unsubscribes from the previous live source before overwriting _selectedSourceInfo,
        /// because the unsubscribe looks up its connection through the stored SourceId. A null or
        /// non-live source resets the user fields. For a live source whose connection cannot be
        /// found, SubscribeToUserChangeEvents returns null and the fields are reset as well.
        /// </summary>
        public void UpdateSourceAndUserInfo([CanBeNull] AbstractDataSourceInfo selectedSourceInfo)
        {
            if (selectedSourceInfo == null)
            {
                UpdateUserProperties(null);
            }

            if (_selectedSourceInfo is LiveDataSourceInfo previouslyLiveSourceInfo)
            {
                UnsubscribeFromUserChangeEvents(previouslyLiveSourceInfo);
            }

            _selectedSourceInfo = selectedSourceInfo;

            if (_selectedSourceInfo is LiveDataSourceInfo liveSourceInfo)
            {
                IBoilerConnection boilerConnection = SubscribeToUserChangeEvents(liveSourceInfo);
                UpdateUserProperties(boilerConnection);
            }
            else
            {
                UpdateUserProperties(null);
            }
        }

        /// <summary>
        /// With a null connection, resets every user field to its default (Everyone permission,
        /// empty strings). Otherwise it reads the current permission and user from StatusInfo,
        /// shows the full name or falls back to a localized permission label, and builds a
        /// multi-line details text.
        /// </summary>
        private void UpdateUserProperties(IBoilerConnection connection)
        {
            if (connection == null)
            {
                HasUserInformation = false;
                UserName = string.Empty;
                UserDetails = string.Empty;
                UserPermission = Permission.Everyone;
                return;
            }

            StatusInfo statusInfo = connection.StatusInfo;
            User user = statusInfo.CurrentUser;
            string userName = user?.FullName;
            Permission perm = statusInfo.CurrentPermission;
            UserPermission = perm;

            if (!string.IsNullOrWhiteSpace(userName))
            {
                UserName = userName;
            }
            else
            {
                // Fallback names: both customer permissions share one label, Inspector and Service
                // share another, Factory uses the developer label, and any other value gives an
                // empty name.
                switch (perm)
                {
                    case Permission.Everyone:
                        UserName = ViewLocalizationManager.Instance.TXT_PERM_EVERYONE;
                        break;
                    case Permission.MaintenanceCustomerTemp:
                        UserName = ViewLocalizationManager.Instance.TXT_PERM_CUSTOMER;
                        break;
                    case Permission.MaintenanceCustomer:
                        UserName = ViewLocalizationManager.Instance.TXT_PERM_CUSTOMER;
                        break;
                    case Permission.Expert:
                        UserName = ViewLocalizationManager.Instance.TXT_PERM_EXPERT;
                        break;
                    case Permission.Inspector:
                        UserName = ViewLocalizationManager.Instance.TXT_PERM_SERVICE;
                        break;
                    case Permission.Service:
                        UserName = ViewLocalizationManager.Instance.TXT_PERM_SERVICE;
                        break;
                    case Permission.Factory:
                        UserName = ViewLocalizationManager.Instance.TXT_PERM_DEVELOPER;
                        break;
                    case Permission.Nobody:
                        UserName = ViewLocalizationManager.Instance.TXT_PERM_NOBODY;
                        break;
                    default:
                        UserName = string.Empty;
                        break;
                }
            }

            // Without a user object, no details are shown, even though the permission-based name
            // may still be set.
            if (user == null)
            {
                UserDetails = string.Empty;
            }
            else
            {
                // Occupation, company and credential expiry each go on their own line, and a line
                // break is added only between non-empty parts. Example: no occupation, with a
                // company and an expiry date, gives "company" and a newline followed by the
                // formatted valid-until text.
                var sb = new StringBuilder();

                if (!string.IsNullOrWhiteSpace(user.Occupation))
                {
                    sb.Append(user.Occupation);
                }

                if (!string.IsNullOrWhiteSpace(user.Company))
                {
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.Append(user.Company);
                }

                if (user.CredentialsExpiryDate != null)
                {
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }

                    var uiCulture = ViewLocalizationManager.Instance.UiCulture;
                    // The expiry is formatted as a short date ("d") in the UI culture and then
                    // inserted into the localized valid-until pattern with the same culture.
                    string expiryDateStr = user.CredentialsExpiryDate.Value.ToString("d", uiCulture);
                    string validUntilStr = ViewLocalizationManager.Instance.TXT_USER_CREDENTIALS_VALID_UNTIL;
                    sb.Append(string.Format(uiCulture, validUntilStr, expiryDateStr));
                }

                UserDetails = sb.ToString();
            }

            HasUserInformation = true;
        }

        /// <summary>
        /// Detaches ConnectionOnUserChanged from the connection of the given source. If the
        /// connection is not found, it only logs an error.
        /// </summary>
        private void UnsubscribeFromUserChangeEvents(LiveDataSourceInfo liveSourceInfo)
        {
            IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(liveSourceInfo.SourceId);
            if (connection == null)
            {
                Logger.Error("Failed to fetch connection. Cannot unsubscribe from permission events.");
                return;
            }

            connection.OnUserChanged -= ConnectionOnUserChanged;
        }

        /// <summary>
        /// Attaches the user-changed handler and returns the connection, so the caller can fill the
        /// user fields from it right away. Returns null if the connection is not found.
        /// </summary>
        private IBoilerConnection SubscribeToUserChangeEvents(LiveDataSourceInfo liveSourceInfo)
        {
            IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(liveSourceInfo.SourceId);
            if (connection == null)
            {
                Logger.Error("Failed to fetch connection. Cannot subscribe to permission events.");
                return null;
            }

            connection.OnUserChanged += ConnectionOnUserChanged;
            return connection;
        }

        /// <summary>
        /// Re-reads the connection through the currently selected source, not through the
        /// connectionId passed in, and then refreshes all user fields from it.
        /// </summary>
        private void ConnectionOnUserChanged(string connectionId)
        {
            IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(_selectedSourceInfo.SourceId);
            if (connection == null)
            {
                Logger.Error("Failed to fetch connection. Cannot subscribe to permission events.");
                return;
            }

            UpdateUserProperties(connection);
        }

        /// <summary>
        /// Handles three independent parts of one event. Added, updated and removed states are each
        /// processed only when their SourceId is not null, so a single event can trigger more than
        /// one branch.
        /// </summary>
        private void AutoExportManagerOnAutoExportStateChanged(object sender, AutoExportStateChangedEventArgs e)
        {
            if (e.AddedExportState?.SourceInfo?.SourceId != null)
            {
                lock (_internalExportStatesLock)
                {
                    _internalExportStates.Add(e.AddedExportState);
                    UpdateOverallAutoExportState();
                }

                // Creating the item view model, adding it and resuming it run on the UI thread
                // without being awaited. FireAndForgetSafeAsync receives this view model for the
                // returned task.
                this.ExecuteOnUiThreadAsync(async () =>
                                                {
                                                    var newViewModel = new AutoExportStateItemViewModel(e.AddedExportState.SourceInfo);
                                                    lock (_autoExportStatesLock)
                                                    {
                                                        AutoExportStates.Add(newViewModel);
                                                    }

                    await newViewModel.OnResumeAsync().ConfigureAwait(true);
                })
                    .FireAndForgetSafeAsync(this);
            }

            // An update changes only the internal list. The item view models in AutoExportStates
            // are left as they are.
            if (e.UpdatedExportState?.SourceInfo?.SourceId != null)
            {
                lock (_internalExportStatesLock)
                {
                    AutoExportState alreadyExistingEntry = _internalExportStates.FirstOrDefault(
                        x => x.SourceInfo.SourceId.Equals(e.UpdatedExportState.SourceInfo.SourceId, StringComparison.Ordinal));
                    if (alreadyExistingEntry != null)
                    {
                        // This method is also called when AutoExportState is "replaced" with a new AutoExportState. In that case replace it with the new one.
                        _internalExportStates.Remove(alreadyExistingEntry);
                    }
                    _internalExportStates.Add(e.UpdatedExportState);

                    UpdateOverallAutoExportState();
                }
            }

            // The internal entry is removed only if it is found, but removal of the matching UI
            // item is scheduled either way. Both lookups compare SourceId ordinally.
            if (e.RemovedExportState?.SourceInfo?.SourceId != null)
            {
                lock (_internalExportStatesLock)
                {
                    AutoExportState alreadyExistingEntry = _internalExportStates.FirstOrDefault(
                        x => x.SourceInfo.SourceId.Equals(e.RemovedExportState.SourceInfo.SourceId, StringComparison.Ordinal));
                    if (alreadyExistingEntry != null)
                    {
                        _internalExportStates.Remove(alreadyExistingEntry);
                        UpdateOverallAutoExportState();
                    }

                    this.ExecuteOnUiThreadAsync(async () =>
                                                    {
                                                        AutoExportStateItemViewModel viewModelToRemove;
                                                        lock (_autoExportStatesLock)
                                                        {
                                                            viewModelToRemove = AutoExportStates.FirstOrDefault(
                                                                x => x.SourceId.Equals(e.RemovedExportState.SourceInfo.SourceId,
                                                                                       StringComparison.Ordinal));
                                                            if (viewModelToRemove != null)
                                                            {
                                                                AutoExportStates.Remove(viewModelToRemove);
                                                            }
                                                        }

                        // The item is suspended after it has left the collection and outside the
                        // lock, because the suspend is awaited.
                        if (viewModelToRemove != null)
                        {
                            await viewModelToRemove.OnSuspendAsync().ConfigureAwait(true);
                        }
                    })
                        .FireAndForgetSafeAsync(this);
                }
            }
        }

        /// <summary>
        /// Recomputes both summary flags from the internal list. Example: a single state with
        /// IsEnabled false and IsEnabledByUser true gives IsAnyAutoExportEnabled false and
        /// IsAnyAutoExportEnabledByUser true.
        /// </summary>
        private void UpdateOverallAutoExportState()
        {
            lock (_internalExportStatesLock)
            {
                IsAnyAutoExportEnabled = _internalExportStates.Any(x => x.IsEnabled);
                IsAnyAutoExportEnabledByUser = _internalExportStates.Any(x => x.IsEnabledByUser);
            }
        }

        /// <summary>
        /// Always detaches the three handlers first, so calling this with true twice still leaves
        /// one subscription per event. When subscribing, it copies the manager's current running
        /// state, client count and error flag, so the title bar is correct before any event
        /// arrives.
        /// </summary>
        private void SubscribeToOpcUaServerEvents(bool doSubscribe)
        {
            IOpcUaPluginManager opcManager = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>();

            opcManager.OnIsRunningChanged -= OpcPluginManagerOnIsRunningChanged;
            opcManager.OnConnectedClientsChanged -= OpcPluginManagerOnConnectedClientsChanged;
            opcManager.OnHasStaticConfigurationErrorsChanged -= OpcPluginManagerOnConfigErrorsChanged;

            if (doSubscribe)
            {
                opcManager.OnIsRunningChanged += OpcPluginManagerOnIsRunningChanged;
                opcManager.OnConnectedClientsChanged += OpcPluginManagerOnConnectedClientsChanged;
                opcManager.OnHasStaticConfigurationErrorsChanged += OpcPluginManagerOnConfigErrorsChanged;

                IsOpcUaServerEnabled = opcManager.IsRunning;
                OpcUaClientsCount = opcManager.ConnectedClients;
                HasOpcUaConfigurationError = opcManager.HasStaticNodeConfigurationError;
            }
        }

        private void OpcPluginManagerOnConnectedClientsChanged(object sender, ConnectedClientsChangedEventArgs e)
        {
            // The property setter ignores equal values and also refreshes the tooltip.
            OpcUaClientsCount = e.ConnectedClients;
        }

        private void OpcPluginManagerOnIsRunningChanged(bool isRunning)
        {
            IsOpcUaServerEnabled = isRunning;
        }

        private void OpcPluginManagerOnConfigErrorsChanged(bool hasErrors)
        {
            HasOpcUaConfigurationError = hasErrors;
        }

        /// <summary>
        /// Lazy iterator over the display names of the sources whose static OPC node configuration
        /// has errors. IDs without a known source name are skipped, and a null name is yielded as
        /// an empty string, which produces a bare "- " line in the tooltip.
        /// </summary>
        private static IEnumerable<string> GetConnectionNamesForOpcErrorNodes()
        {
            IReadOnlyList<string> errorConnectionIds = SimpleIoc.Default.GetInstance<IOpcUaPluginManager>()
                                                                 .GetStaticConfigurationErrorConnectionIds();
            if (errorConnectionIds == null || errorConnectionIds.Count == 0)
            {
                yield break;
            }

            IDataSourceManager dataSrcManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            foreach (string connId in errorConnectionIds)
            {
                DataSourceName srcName = dataSrcManager.GetSourceName(connId);
                if (srcName == null)
                {
                    continue;
                }

                yield return srcName.Name ?? string.Empty;
            }
        }
    }
}
