/*
 * Drives the dialog step in which credentials for a new controller connection are chosen, checked
 * and used to connect. Construction and each resume read the license handler and the settings'
 * controller type to decide which authentication modes are offered, then prefill the inputs from
 * any credentials the settings already hold. The bound properties re-run a field check on every
 * relevant change. The commands write the inputs back into the shared ConnectionSettings object
 * and, when the check passes, hand a cloned snapshot to the connection model, reporting progress,
 * result and cancellation through observable properties. The dialog ends by setting OK, Cancel or
 * Back on Completion.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Common;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Utils;
using Visualization.App.View.Dialog;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Common;
using Common.Licensing;
using Common.Util;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// Supports authenticating the user or entering credentials to connect to a controller.
    /// </summary>
    internal class AuthenticationDialogViewModel : AbstractDialogViewModel, IDisposable
    {
        /// <summary>
        /// The settings object passed in by the caller. The commands overwrite its credentials and
        /// flags in place, so the caller sees the dialog's inputs after it closes.
        /// </summary>
        private readonly ConnectionSettings _connectionSettings;
        /// <summary>
        /// Resolved from the default SimpleIoc container when the instance is created; it is used
        /// here only to create the connection.
        /// </summary>
        private readonly IConnectionEstablishmentModel _model = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();
        /// <summary>
        /// When true, OnResumeAsync connects without user action if the settings already carry
        /// credentials or allow ignoring them.
        /// </summary>
        private readonly bool _doPerformAutoConnect;

        /// <summary>
        /// Non-null only while ConnectAsync is waiting on the model. CancelCommand cancels it, and
        /// ConnectAsync disposes and clears it in its finally block.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        #region Backing fields

        private AuthenticationMode _backingFieldSelectedAuthenticationMode;
        private bool _backingFieldIsUserCodeSupported;
        private bool _backingFieldIsUsernameAndPasswordSupported;
        private bool _isProgramLicenseSupported;
        private bool _backingFieldIsLicenseSupported;
        private bool _backingFieldIsApplicationLicenseAvailable;

        /// <summary>
        /// Both secure strings belong to this view model: AutoFillInputFields creates them when
        /// they are null, and Dispose releases them.
        /// </summary>
        private SecureString _backingFieldUserCode;
        private string _backingFieldLicenseFilename = string.Empty;
        private string _backingFieldUsername = string.Empty;
        private SecureString _backingFieldPassword;
        private bool _backingFieldDoSaveCredentials;
        private bool _backingFieldDoAddFurtherConnection;

        private bool _backingFieldIsConnecting;
        private bool _backingFieldIsCancelling;

        /// <summary>
        /// Null while no stage has been reported for the current attempt.
        /// </summary>
        private ConnectStage? _backingFieldConnectStage;
        private string _backingFieldConnectStageCounter = string.Empty;
        /// <summary>
        /// Starts as an Unknown error, so the properties derived from the result have a value
        /// before any connection attempt.
        /// </summary>
        private ConnectResult _backingFieldConnectResult = ConnectResult.FromError(ConnectResultCode.Unknown);

        private bool _backingFieldAreAllFieldsValid;

        private IAsyncCommand _backingFieldCancelCommand;
        private IAsyncCommand _backingFieldBackCommand;
        private IAsyncCommand _backingFieldsAuthenticateCommand;
        private IAsyncCommand _backingFieldContinueWithoutAuthenticationCommand;
        private IAsyncCommand _backingFieldOpenLicenseFileDialogCommand;

        #endregion

        /// <summary>
        /// Creates an authentication dialog view model used to add a new connection.
        /// </summary>
        /// <param name="settings">Settings used for the new connection.</param>
        /// <param name="doPerformAutoConnect">Whether to automatically connect
        /// when all required information is available.</param>
        public AuthenticationDialogViewModel(ConnectionSettings settings, bool doPerformAutoConnect = false)
        : base(null)
        {
            // Null settings are rejected at once, because every command and the resume logic read
            // and write this object.
            _connectionSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            _doPerformAutoConnect = doPerformAutoConnect;

            // Order matters here: the license check must run before the mode setup, because the
            // HF8 case copies IsApplicationLicenseAvailable into IsProgramLicenseSupported. A
            // controller type the switch does not list makes the constructor throw
            // ArgumentOutOfRangeException.
            EnableApplicationLicenseIfAvailable();
            EnableSupportedAuthenticationModes(_connectionSettings.BoilerControllerType);
        }

        /// <inheritdoc />
        public override async Task OnResumeAsync()
        {
            LogOnResume();

            // Runs again on every resume, in the same order as in the constructor, so the offered
            // modes follow the license handler's current state. The fields are then refilled and
            // checked once explicitly, because the prefill raises some changes without checking
            // them.
            EnableApplicationLicenseIfAvailable();
            EnableSupportedAuthenticationModes(_connectionSettings.BoilerControllerType);
            AutoFillInputFields(_connectionSettings);
            CheckAllFieldsValid();

            // AutoFillInputFields runs first for a reason: for an HF8 controller with no
            // credentials and with an application license, it stores ProgramLicenseFileCredentials
            // in the settings, which makes HasCredentialsForAutoConnect true here.
            if (_doPerformAutoConnect && HasCredentialsForAutoConnect(_connectionSettings))
            {
                // A failed auto connect is only logged. The result stays visible through
                // ConnectResult, and the dialog stays open unless DoContinueOnError is set.
                ConnectResult connectResult = await ConnectAsync(_connectionSettings).ConfigureAwait(false);
                if (! connectResult.WasSuccessful)
                {
                    Logger.Warn($"Auto connect failed ({connectResult.ResultCode}).");
                }
            }
        }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            LogOnSuspend();

            return Task.CompletedTask;
        }


        /// <summary>
        /// Title of the window during add connection.
        /// </summary>
        public override string WindowTitle =>
            ViewLocalizationManager.Instance.TXT_AUTHENTICATE_CONNECTION;

        /// <summary>
        /// Determines whether an application license is available.
        /// </summary>
        private void EnableApplicationLicenseIfAvailable()
        {
            ISoftwareLicenseHandler licenseHandler =
                SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            // A license counts as available when the handler holds a non-null
            // LicenseFileVisualization4. The setter re-checks the fields when this value changes.
            IsApplicationLicenseAvailable = licenseHandler.LicenseFileVisualization4 != null;
        }

        /// <summary>
        /// Enable authentication modes supported by the given type.
        /// For example, OS8 supports only user code authentication.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// If boiler controller type is not supported.</exception>
        private void EnableSupportedAuthenticationModes(BoilerControllerType type)
        {
            // Each listed type sets all four flags, so nothing carries over from a previously
            // applied type. OS8 and LOGO C200 offer only a user code. HF8 offers a license file
            // and, when an application license was found, the program license.
            switch (type)
            {
                case BoilerControllerType.AseaBrownBoveriOs8:
                    IsUserCodeSupported = true;
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = false;
                    IsProgramLicenseSupported = false;
                    break;

                case BoilerControllerType.SiemensLogoC200:
                    IsUserCodeSupported = true;
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = false;
                    IsProgramLicenseSupported = false;
                    break;

                case BoilerControllerType.AseaBrownBoveriHf8:
                    IsUserCodeSupported = false;
                    IsUsernameAndPasswordSupported = false;
                    IsLicenseSupported = true;
                    IsProgramLicenseSupported = IsApplicationLicenseAvailable;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type),
                                                          type,
                                                          "Boiler controller type not supported!");
            }
        }

        /// <summary>
        /// Preset input fields with current data.
        /// </summary>
        private void AutoFillInputFields(ConnectionSettings settings)
        {
            // Every input is cleared first, so values from an earlier resume do not remain when
            // the settings hold no credentials of that kind.
            DoAddFurtherConnection = settings.DoAddFurtherConnection;
            DoSaveCredentials = settings.DoSaveCredentials;

            LicenseFilename = string.Empty;
            Username = string.Empty;

            // The secure strings are created once and then cleared in place. Their references
            // don't change, so the setters would not notify, and the changes are raised explicitly
            // below. These raises skip CheckAllFieldsValid, which OnResumeAsync calls afterwards.
            UserCode ??= new SecureString();
            Password ??= new SecureString();

            UserCode.Clear();
            Password.Clear();

            RaisePropertyChanged(nameof(UserCode));
            RaisePropertyChanged(nameof(Password));

            // With no stored credentials, HF8 defaults to the application license when one is
            // available and to a license file otherwise. Every other type defaults to a user code.
            if (settings.LoginCredentials == null)
            {
                if (settings.BoilerControllerType == BoilerControllerType.AseaBrownBoveriHf8)
                {
                    SelectedAuthenticationMode = IsApplicationLicenseAvailable
                                                     ? AuthenticationMode.ApplicationLicense
                                                     : AuthenticationMode.LicenseFile;

                    if (SelectedAuthenticationMode == AuthenticationMode.ApplicationLicense)
                    {
                        // Storing credentials here makes the settings count as having credentials,
                        // so auto connect can go ahead with the application license without any
                        // input.
                        settings.LoginCredentials = new ProgramLicenseFileCredentials();
                    }
                }
                else
                {
                    SelectedAuthenticationMode = AuthenticationMode.UserCode;
                }
            }
            else
            {
                // Stored credentials select their matching mode and refill the inputs. The secure
                // strings are filled through their backing fields, so notification is raised by
                // hand. Any other credentials type throws NotSupportedException.
                switch (settings.LoginCredentials)
                {
                    case UserCodeCredentials userCodeCredentials:
                        SelectedAuthenticationMode = AuthenticationMode.UserCode;
                        // The numeric user code becomes its decimal text; for example, 1234 is
                        // appended as the characters 1, 2, 3 and 4.
                        FillSecureString(userCodeCredentials.UserCode.ToString() ?? "",
                                         ref _backingFieldUserCode);
                        RaisePropertyChanged(nameof(UserCode));
                        break;

                    case UserAndPasswordCredentials userAndPasswordCredentials:
                        SelectedAuthenticationMode = AuthenticationMode.UserAndPassword;
                        Username = userAndPasswordCredentials.User;
                        // The characters are copied into the dialog's own instance rather than
                        // shared. This means clearing or disposing the dialog's password does not
                        // touch the stored credentials object, which UpdateConnectionSettingsAsync
                        // later disposes.
                        CopySecureString(userAndPasswordCredentials.Password, ref _backingFieldPassword);
                        RaisePropertyChanged(nameof(Password));
                        break;

                    case LicenseFileCredentials licenseFileCredentials:
                        SelectedAuthenticationMode = AuthenticationMode.LicenseFile;
                        LicenseFilename = licenseFileCredentials.LicenseFilePath;
                        break;

                    case ProgramLicenseFileCredentials _:
                        SelectedAuthenticationMode = AuthenticationMode.ApplicationLicense;
                        break;

                    default:
                        throw new NotSupportedException($"Login credentials of type " +
                                                    $"{settings.LoginCredentials.GetType().Name} are not supported ot not implemented yet.");
                }
            }
        }

        /// <summary>
        /// Copies content from source to target secure string.
        /// </summary>
        private static void CopySecureString(SecureString source, ref SecureString target)
        {
            // Goes through an ordinary string from ToPlainString, then appends it character by
            // character into the existing target.
            FillSecureString(source.ToPlainString(), ref target);
        }

        /// <summary>
        /// Copies content from source string into target secure string.
        /// </summary>
        private static void FillSecureString(string source, ref SecureString target)
        {
            // The target must already exist. It is emptied first, so a null source leaves it empty
            // rather than keeping its old content.
            target.Clear();
            if (source == null)
            {
                return;
            }

            foreach (var c in source)
            {
                target.AppendChar(c);
            }
        }

        /// <summary>
        /// Updates the <see cref="ConnectionSettings"/> with the data
        /// selected in the authentication dialog component.
        /// </summary>
        private async Task UpdateConnectionSettingsAsync(ConnectionSettings settings,
                                                         bool doIgnoreCredentials)
        {
            // Writes the dialog's choices into the shared settings. The old credentials are
            // disposed and the property is nulled before the new ones are built, so if building
            // them throws, the settings are left with no credentials.
            settings.DoIgnoreInvalidCredentials = doIgnoreCredentials;
            settings.DoAddFurtherConnection = DoAddFurtherConnection;
            settings.DoSaveCredentials = DoSaveCredentials;

            (settings.LoginCredentials as IDisposable).SafeDispose();
            settings.LoginCredentials = null;
            // This can be null, for instance when the user code is not a number. ConnectAsync then
            // reports a credentials error unless invalid credentials are ignored.
            settings.LoginCredentials = await GetLoginCredentialsAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Tries to connect with the given settings.
        /// </summary>
        private async Task<ConnectResult> ConnectAsync(ConnectionSettings settings)
        {
            // Resets to Unknown first, so the view does not show the previous attempt's result
            // while this one runs.
            ConnectResult = ConnectResult.FromError(ConnectResultCode.Unknown);

            ConnectionSettings settingsSnapshot = null;
            try
            {
                IsConnecting = true;
                ConnectStage = null;
                ConnectStageCounter = string.Empty;
                // The model works on a clone, so later edits to the shared settings do not reach
                // the running attempt. The clone is disposed in the finally block.
                settingsSnapshot = (ConnectionSettings) settings.Clone();

                // With no credentials and no permission to ignore that, no connection is tried.
                // The error is InvalidLicenseFile for the two license modes and InvalidCredentials
                // otherwise. For example, a user code of 'abc' passes the field check, builds null
                // credentials and ends here as InvalidCredentials.
                if (!settingsSnapshot.DoIgnoreInvalidCredentials
                    && settingsSnapshot.LoginCredentials == null)
                {
                    ConnectResultCode resultCode = ConnectResultCode.InvalidCredentials;
                    if (SelectedAuthenticationMode == AuthenticationMode.ApplicationLicense
                        || SelectedAuthenticationMode == AuthenticationMode.LicenseFile)
                    {
                        resultCode = ConnectResultCode.InvalidLicenseFile;
                    }

                    ConnectResult = ConnectResult.FromError(resultCode);
                }
                else
                {
                    // A leftover source is logged and disposed before it is replaced, because each
                    // attempt gets its own token.
                    if (_cancellationTokenSource != null)
                    {
                        Logger.Warn("Cancellation token source was not null while creating a new one.");
                        _cancellationTokenSource.SafeDispose();
                    }

                    _cancellationTokenSource = new CancellationTokenSource();
                    var cancellationToken = _cancellationTokenSource.Token;

                    // Progress arrives through ConnectProgressCallback, which updates ConnectStage
                    // and ConnectStageCounter while the attempt runs.
                    ConnectResult = await _model.CreateConnectionAsync(settingsSnapshot,
                                                                               ConnectProgressCallback,
                                                                               cancellationToken)
                                                .ConfigureAwait(false);
                }

                // Close dialog on success (dialog result is in this case independet of connection result).
                if (ConnectResult.WasSuccessful || settings.DoContinueOnError)
                {
                    // When DoContinueOnError is set, the dialog closes with OK even after a failed
                    // attempt. On a failure without that flag, it stays open to show the error.
                    Completion?.TrySetResult(DialogResult.OK);
                }
            }
            catch (Exception e)
            {
                // Any exception from the clone or the model is turned into an error result based
                // on its type. It is not passed on, so callers get a ConnectResult instead of an
                // exception.
                Logger.Error("Error occurred while creating connection with authentication", e);
                HandleExceptionOnCreatingConnection(e);
            }
            finally
            {
                // Resets the progress state on every path and releases this attempt's token
                // source. Once the attempt ends, CancelCommand finds no source.
                IsConnecting = false;
                IsCancelling = false;
                ConnectStage = null;
                ConnectStageCounter = string.Empty;
                settingsSnapshot.SafeDispose();

                _cancellationTokenSource.SafeDispose();
                _cancellationTokenSource = null;
            }

            // Returns the property value, which the catch block may have replaced.
            return ConnectResult;
        }

        /// <summary>
        /// Gets the <see cref="LoginCredentials"/> selected in the authentication dialog component.
        /// </summary>
        /// <exception cref="NotSupportedException">If the selected authentication mode is not supported.</exception>
        private async Task<LoginCredentials> GetLoginCredentialsAsync()
        {
            // Builds fresh credentials from the current inputs for the selected mode; nothing is
            // cached between calls.
            switch (SelectedAuthenticationMode)
            {
                case AuthenticationMode.UserCode:
                    // int.TryParse accepts only a number within int range: '0815' gives 815, while
                    // '12a' or '99999999999' give null credentials.
                    return int.TryParse(_backingFieldUserCode.ToPlainString(), out var result)
                               ? new UserCodeCredentials(result)
                               : null;
                case AuthenticationMode.UserAndPassword:
                    return GetUserAndPasswordCredentials();
                case AuthenticationMode.LicenseFile:
                    // The chosen license file is loaded through the connection model's static
                    // helper, and its result becomes the credentials.
                    return await ConnectionEstablishmentModel.LoadLicenseFileContentAsync(LicenseFilename)
                                                             .ConfigureAwait(false);
                case AuthenticationMode.ApplicationLicense:
                    return new ProgramLicenseFileCredentials();
                default:
                    throw new NotSupportedException(
                        $"Authentication mode {SelectedAuthenticationMode} not supported or implemented yet.");
            }

            // The username is trimmed, so '  op ' is sent as 'op'. The password is copied and made
            // read-only, so the credentials hold their own instance, independent of later clearing
            // or disposing of the dialog's field.
            UserAndPasswordCredentials GetUserAndPasswordCredentials()
            {
                string username = Username?.Trim() ?? string.Empty;
                SecureString password = _backingFieldPassword?.Copy();
                password?.MakeReadOnly();
                return new UserAndPasswordCredentials(username, password);
            }
        }

        /// <summary>
        /// Tests if all fields for the selected authentication mode are valid.
        /// </summary>
        private void CheckAllFieldsValid()
        {
            // Ignoring invalid credentials makes every mode pass.
            // ContinueWithoutAuthenticationCommand sets this flag on the settings just before it
            // runs the check.
            if (_connectionSettings.DoIgnoreInvalidCredentials)
            {
                AreAllFieldsValid = true;
                return;
            }

            switch (SelectedAuthenticationMode)
            {
                case AuthenticationMode.UserCode:
                    // Only a non-empty entry is required here. Whether it is a number is decided
                    // only when the credentials are built.
                    AreAllFieldsValid = _backingFieldUserCode is {Length: > 0};
                    break;

                case AuthenticationMode.LicenseFile:
                    // Only a non-empty path is required; whether the file exists or loads is found
                    // out only when the credentials are built.
                    AreAllFieldsValid = !string.IsNullOrEmpty(_backingFieldLicenseFilename);
                    break;

                case AuthenticationMode.UserAndPassword:
                    AreAllFieldsValid = string.IsNullOrEmpty(_backingFieldUsername) is false
                                        && _backingFieldPassword is {Length: > 0};
                    break;

                case AuthenticationMode.ApplicationLicense:
                    // The application license needs no input, only a license from the license
                    // handler.
                    AreAllFieldsValid = IsApplicationLicenseAvailable;
                    break;

                default:
                    // A mode outside the four handled ones is logged and counted as invalid, which
                    // keeps both commands from connecting.
                    Logger.Error($"[{nameof(CheckAllFieldsValid)}] Reached unexpected state. AuthenticationMode={SelectedAuthenticationMode}");
                    AreAllFieldsValid = false;
                    break;
            }
        }
        
        private void HandleExceptionOnCreatingConnection(Exception e)
        {
            // Matches on the simple type name only, so an exception type named
            // ExtendedSocketException from any namespace counts as an internet problem. Everything
            // else becomes NoConnection, and the exception is kept in the result in both cases.
            ConnectResult = e.GetType().Name == "ExtendedSocketException" 
                                ? ConnectResult.FromError(ConnectResultCode.InternetProblem, e)
                                : ConnectResult.FromError(ConnectResultCode.NoConnection, e);
        }

        /// <summary>
        /// Auto connect needs either stored credentials or permission to ignore missing ones; null
        /// settings give false.
        /// </summary>
        private static bool HasCredentialsForAutoConnect(ConnectionSettings connectionSettings)
        {
            if (connectionSettings == null)
            {
                return false;
            }

            return connectionSettings.DoIgnoreInvalidCredentials
                   || connectionSettings.LoginCredentials != null;
        }

        /// <summary>
        /// The model calls this during CreateConnectionAsync. The stage is updated on every call,
        /// but a null counter keeps the previous counter text. ConnectAsync clears both at the
        /// start and at the end.
        /// </summary>
        private void ConnectProgressCallback(object sender,
                                             ConnectProgressEventArgs args)
        {
            ConnectStage = args.Stage;

            if (args.CurrentStageCounter != null)
            {
                ConnectStageCounter = args.CurrentStageCounter.ToString() ?? "";
            }
        }

        #region Observed properties

        /// <summary>
        /// Mode which is selected for authentication.
        /// </summary>
        public AuthenticationMode SelectedAuthenticationMode
        {
            get => _backingFieldSelectedAuthenticationMode;
            set
            {
                // Setters in this region return early on an equal value, so assigning the same
                // value again raises no notification and runs no check.
                if (_backingFieldSelectedAuthenticationMode == value)
                {
                    return;
                }

                _backingFieldSelectedAuthenticationMode = value;
                RaisePropertyChanged(nameof(SelectedAuthenticationMode));

                // Whether the fields pass depends on the selected mode, so changing the mode
                // re-checks the unchanged inputs.
                CheckAllFieldsValid();
            }
        }

        /// <summary>
        /// Whether user code authentication is supported or not.
        /// </summary>
        public bool IsUserCodeSupported
        {
            get => _backingFieldIsUserCodeSupported;
            private set
            {
                if (_backingFieldIsUserCodeSupported == value)
                {
                    return;
                }

                _backingFieldIsUserCodeSupported = value;
                // Set only from EnableSupportedAuthenticationModes, so it follows the controller
                // type.
                RaisePropertyChanged(nameof(IsUserCodeSupported));
            }
        }

        /// <summary>
        /// Whether username and password authentication is supported or not.
        /// </summary>
        public bool IsUsernameAndPasswordSupported
        {
            get => _backingFieldIsUsernameAndPasswordSupported;
            set
            {
                if (_backingFieldIsUsernameAndPasswordSupported == value)
                {
                    return;
                }

                _backingFieldIsUsernameAndPasswordSupported = value;
                // Unlike the user-code flag, this setter is public; the mode setup still
                // overwrites it on each resume.
                RaisePropertyChanged(nameof(IsUsernameAndPasswordSupported));
            }
        }

        /// <summary>
        /// Whether program license authentication is supported or not.
        /// </summary>
        public bool IsProgramLicenseSupported
        {
            get => _isProgramLicenseSupported;
            set
            {
                if (_isProgramLicenseSupported == value)
                {
                    return;
                }

                _isProgramLicenseSupported = value;
                // For HF8 this mirrors IsApplicationLicenseAvailable as it stood when the mode
                // setup ran.
                RaisePropertyChanged(nameof(IsProgramLicenseSupported));
            }
        }

        /// <summary>
        /// Whether license authentication is supported or not.
        /// </summary>
        public bool IsLicenseSupported
        {
            get => _backingFieldIsLicenseSupported;
            set
            {
                if (_backingFieldIsLicenseSupported == value)
                {
                    return;
                }

                _backingFieldIsLicenseSupported = value;
                RaisePropertyChanged(nameof(IsLicenseSupported));
            }
        }

        /// <summary>
        /// Whether an application license is available or not.
        /// </summary>
        public bool IsApplicationLicenseAvailable
        {
            get => _backingFieldIsApplicationLicenseAvailable;
            private set
            {
                if (_backingFieldIsApplicationLicenseAvailable == value)
                {
                    return;
                }

                _backingFieldIsApplicationLicenseAvailable = value;
                RaisePropertyChanged(nameof(IsApplicationLicenseAvailable));

                // Potentially in state with valid application license:
                CheckAllFieldsValid();
            }
        }

        /// <summary>
        /// User code
        /// </summary>
        public SecureString UserCode
        {
            get => _backingFieldUserCode;
            set
            {
                // Compared by reference. Editing the same SecureString in place does not pass
                // through here, so such edits need their own notification and check.
                if (_backingFieldUserCode == value)
                {
                    return;
                }

                _backingFieldUserCode = value;
                RaisePropertyChanged(nameof(UserCode));
                CheckAllFieldsValid();
            }
        }

        /// <summary>
        /// The (selected) license file path.
        /// </summary>
        public string LicenseFilename
        {
            get => _backingFieldLicenseFilename;
            set
            {
                if (_backingFieldLicenseFilename == value)
                {
                    return;
                }

                _backingFieldLicenseFilename = value;
                RaisePropertyChanged(nameof(LicenseFilename));
                // Each input setter re-runs the check, so AreAllFieldsValid follows the inputs as
                // they are entered.
                CheckAllFieldsValid();
            }
        }

        /// <summary>
        /// Username
        /// </summary>
        public string Username
        {
            get => _backingFieldUsername;
            set
            {
                if (_backingFieldUsername == value)
                {
                    return;
                }

                _backingFieldUsername = value;
                RaisePropertyChanged(nameof(Username));
                CheckAllFieldsValid();
            }
        }

        /// <summary>
        /// Password
        /// </summary>
        public SecureString Password
        {
            get => _backingFieldPassword;
            set
            {
                if (_backingFieldPassword == value)
                {
                    return;
                }

                _backingFieldPassword = value;
                RaisePropertyChanged(nameof(Password));
                CheckAllFieldsValid();
            }
        }

        /// <summary>
        /// Whether to save login data or not.
        /// </summary>
        public bool DoSaveCredentials
        {
            get => _backingFieldDoSaveCredentials;
            set
            {
                if (_backingFieldDoSaveCredentials == value)
                {
                    return;
                }

                _backingFieldDoSaveCredentials = value;
                // Copied into the settings by UpdateConnectionSettingsAsync and read back from
                // them on resume.
                RaisePropertyChanged(nameof(DoSaveCredentials));
            }
        }

        /// <summary>
        /// Connect option to whether add further connections or not.
        /// </summary>
        public bool DoAddFurtherConnection
        {
            get => _backingFieldDoAddFurtherConnection;
            set
            {
                if (_backingFieldDoAddFurtherConnection == value)
                {
                    return;
                }

                _backingFieldDoAddFurtherConnection = value;
                // Passed to the settings together with the credentials when a command updates
                // them.
                RaisePropertyChanged(nameof(DoAddFurtherConnection));
            }
        }

        /// <summary>
        /// Whether is trying to connect or not (after authenticate).
        /// </summary>
        public bool IsConnecting
        {
            get => _backingFieldIsConnecting;
            private set
            {
                if (_backingFieldIsConnecting == value)
                {
                    return;
                }

                // True only inside ConnectAsync. CancelCommand uses it to choose between
                // cancelling and closing.
                _backingFieldIsConnecting = value;
                RaisePropertyChanged(nameof(IsConnecting));
            }
        }

        /// <summary>
        /// Whether connection is being cancelled or not.
        /// </summary>
        public bool IsCancelling
        {
            get => _backingFieldIsCancelling;
            private set
            {
                if (_backingFieldIsCancelling == value)
                {
                    return;
                }

                // Set by CancelCommand and cleared only in the finally block of ConnectAsync.
                _backingFieldIsCancelling = value;
                RaisePropertyChanged(nameof(IsCancelling));
            }
        }

        /// <summary>
        /// Current connect process stage.
        /// </summary>
        public ConnectStage? ConnectStage
        {
            get => _backingFieldConnectStage;
            private set
            {
                if (_backingFieldConnectStage == value)
                {
                    return;
                }

                // Raised from the model's progress callback during an attempt and reset to null
                // when it ends.
                _backingFieldConnectStage = value;
                RaisePropertyChanged(nameof(ConnectStage));
            }
        }

        /// <summary>
        /// Counter of current connect process stage.
        /// </summary>
        public string ConnectStageCounter
        {
            get => _backingFieldConnectStageCounter;
            private set
            {
                if (_backingFieldConnectStageCounter == value)
                {
                    return;
                }

                _backingFieldConnectStageCounter = value;
                // Holds the counter's text form, or an empty string when no counter applies.
                RaisePropertyChanged(nameof(ConnectStageCounter));
            }
        }

        /// <summary>
        /// Last connect result code.
        /// </summary>
        public ConnectResultCode ConnectResultCode => ConnectResult.ResultCode;

        /// <summary>
        /// Last connect result.
        /// </summary>
        public ConnectResult ConnectResult
        {
            get => _backingFieldConnectResult;
            private set
            {
                // ConnectResultCode, HasConnectError and HasAuthenticationError are computed from
                // this value and have no setters, so their changes are raised here.
                if (_backingFieldConnectResult == value)
                {
                    return;
                }

                _backingFieldConnectResult = value;
                RaisePropertyChanged(nameof(ConnectResult));
                RaisePropertyChanged(nameof(ConnectResultCode));
                RaisePropertyChanged(nameof(HasConnectError));
                RaisePropertyChanged(nameof(HasAuthenticationError));
            }
        }

        /// <summary>
        /// Whether connection result has error or not.
        /// <para>(exceptions are: login failed, no application license, unsupported file, invalid license file, internet problem).</para>
        /// </summary>
        public bool HasConnectError =>
            ConnectResultCode == ConnectResultCode.DeviceNotConnectable
            || ConnectResultCode.IsError();

        /// <summary>
        /// Whether connection result has authentication error or not.
        /// <para>(exceptions are: connect failed or no error at all).</para>
        /// </summary>
        public bool HasAuthenticationError =>
            ConnectResultCode == ConnectResultCode.InvalidCredentials
            || ConnectResultCode == ConnectResultCode.InvalidLicenseFile
            || ConnectResultCode == ConnectResultCode.UnsupportedFile
            || ConnectResultCode == ConnectResultCode.NoApplicationLicense
            || ConnectResultCode == ConnectResultCode.AuthenticationFailed
            || ConnectResultCode == ConnectResultCode.TooManyLogins
            || ConnectResultCode == ConnectResultCode.UserNotAuthorized
            || ConnectResultCode == ConnectResultCode.UserAccountDeactivated
            || ConnectResultCode == ConnectResultCode.NoUserLicense;

        /// <summary>
        /// Whether all fields are valid or not for given authentication mode.
        /// </summary>
        public bool AreAllFieldsValid
        {
            get => _backingFieldAreAllFieldsValid;
            set
            {
                // Written by CheckAllFieldsValid; the commands read it right after calling that
                // method.
                if (_backingFieldAreAllFieldsValid == value)
                {
                    return;
                }

                _backingFieldAreAllFieldsValid = value;
                RaisePropertyChanged(nameof(AreAllFieldsValid));
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Cancels the process of connecting. Otherwise this dialog shall be closed.
        /// </summary>
        public IAsyncCommand CancelCommand
        {
            // While an attempt runs, this requests cancellation through the attempt's token and
            // leaves the dialog open. Otherwise it closes the dialog with Cancel.
            get => _backingFieldCancelCommand ??= new AsyncCommand(() =>
            {
                if (IsConnecting)
                {
                    try
                    {
                        if (_cancellationTokenSource == null)
                        {
                            Logger.Warn("Failed to cancel connect. CancellationTokenSource was null.");
                        }
                        else
                        {
                            IsCancelling = true;
                            // This only requests cancellation. The attempt ends, and the flags
                            // reset, when the model's call returns inside ConnectAsync.
                            _cancellationTokenSource.Cancel();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to cancel connect.", e);
                    }
                }
                else
                {
                    Completion?.TrySetResult(DialogResult.Cancel);
                }
            }, this);
        }

        /// <summary>
        /// Closes the dialog and navigates back to edit page.
        /// </summary>
        public IAsyncCommand BackCommand
        {
            get => _backingFieldBackCommand ??= new AsyncCommand(async () =>
            {
                // The current inputs are stored in the settings before closing, so the page
                // receiving Back gets what was entered.
                await UpdateConnectionSettingsAsync(_connectionSettings,
                                                    doIgnoreCredentials: false).ConfigureAwait(true);
                Completion.TrySetResult(DialogResult.Back);
            }, this);
        }

        /// <summary>
        /// Authenticates operator with credentials and connects.
        /// </summary>
        public IAsyncCommand AuthenticateCommand
        {
            get => _backingFieldsAuthenticateCommand ??= new AsyncCommand(async () =>
            {
                // Inputs are written to the settings first, with DoIgnoreInvalidCredentials
                // cleared, and then checked. Input that fails the check stops here without a
                // connection attempt or a change of result.
                await UpdateConnectionSettingsAsync(_connectionSettings, doIgnoreCredentials: false)
                    .ConfigureAwait(true);
                CheckAllFieldsValid();
                
                if (AreAllFieldsValid)
                {
                    await ConnectAsync(_connectionSettings).ConfigureAwait(true);
                }
            }, this);
        }

        /// <summary>
        /// Closes the dialog without authentication.
        /// </summary>
        public IAsyncCommand ContinueWithoutAuthenticationCommand
        {
            get => _backingFieldContinueWithoutAuthenticationCommand
                   ??= new AsyncCommand(async () =>
                   {
                       // Setting DoIgnoreInvalidCredentials first makes CheckAllFieldsValid pass
                       // for any mode, so the connection attempt follows even with null
                       // credentials.
                       await UpdateConnectionSettingsAsync(_connectionSettings, doIgnoreCredentials: true)
                           .ConfigureAwait(true);
                       CheckAllFieldsValid();
                       
                       if (AreAllFieldsValid)
                       {
                           await ConnectAsync(_connectionSettings).ConfigureAwait(true);
                       }
                   }, this);
        }

        /// <summary>
        /// Opens dialog to open a license file
        /// </summary>
        public IAsyncCommand OpenLicenseFileDialogCommand
        {
            get => _backingFieldOpenLicenseFileDialogCommand
                   ??= new AsyncCommand(() =>
                   {
                       // The filter holds two description and pattern pairs, for .lic files and
                       // for all files, separated by '|' as OpenFileDialog expects.
                       OpenFileDialog dialog = new OpenFileDialog
                       {
                           Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_LIC_FILES} (.lic)" +
                                    "|*.lic" +
                                    "|" + $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES}" +
                                    " (*.*)|*.*"
                       };
                       // Any result other than OK leaves the file name and the mode unchanged.
                       if (dialog.ShowDialogCentered(ActualWindow) != DialogResult.OK)
                       {
                           return;
                       }

                       // The name is set before the mode, so that once the mode switches to
                       // LicenseFile, the check already sees the new path.
                       LicenseFilename = dialog.FileName;
                       SelectedAuthenticationMode = AuthenticationMode.LicenseFile;
                   }, this);
        }

        #endregion

        /// <summary>
        /// Releases the token source and both secure strings this view model owns, then nulls the
        /// fields. The password copies handed to credentials are separate instances and are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource.SafeDispose();
            _cancellationTokenSource = null;

            _backingFieldPassword.SafeDispose();
            _backingFieldPassword = null;

            _backingFieldUserCode.SafeDispose();
            _backingFieldUserCode = null;
        }
    }
}
