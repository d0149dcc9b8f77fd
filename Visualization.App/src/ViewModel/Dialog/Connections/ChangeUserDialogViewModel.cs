/*
 * Drives a dialog that re-authenticates an existing boiler connection, either by switching to
 * another user or by changing the permission level of the user already logged in. The controller
 * type and the current user decide which authentication modes are offered and which one is
 * preselected. Every input setter re-runs CheckAllFieldsValid so that AreAllFieldsValid stays
 * current. AuthenticateCommand builds credentials for the selected mode and passes them to the
 * connection-establishment model. The single ChangeUserResult property records progress and
 * outcome, and every state flag the view reads (authenticating, cancelling, error, input enabled)
 * is computed from it.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Licensing;
using Common.Util;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Login;
using Communication.Connection;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Utils;
using Microsoft.Win32;
using ZENROVEX.MVVM;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.Connections;

internal class ChangeUserDialogViewModel : AbstractDialogViewModel, IDisposable
{
    #region Members
    private readonly IBoilerConnection _connection;
    /// <summary>
    /// Resolved from the IoC container when the object is built, so a model must already be
    /// registered at that point.
    /// </summary>
    private readonly IConnectionEstablishmentModel _model = SimpleIoc.Default.GetInstance<IConnectionEstablishmentModel>();
    /// <summary>
    /// Exists only while ChangeUserAsync runs. CancelCommand uses it to abort the request, and it
    /// is null at all other times.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    private AuthenticationMode _backingFieldSelectedAuthenticationMode;
    private bool _backingFieldIsUserCodeSupported;
    private bool _backingFieldIsUsernameAndPasswordSupported;
    private bool _backingFieldIsLicenseSupported;
    private bool _backingFieldIsApplicationLicenseAvailable;

    private bool _backingFieldIsPermissionChangeSupported;
    private IList<Permission>? _backingFieldAvailablePermissions;
    private Permission _backingFieldSelectedPermission;

    private SecureString? _backingFieldUserCode;
    private string _backingFieldLicenseFilename = string.Empty;
    private string _backingFieldUsername = string.Empty;
    private SecureString? _backingFieldPassword;
    private bool _backingFieldAreAllFieldsValid;
    /// <summary>
    /// Starts in the None state, which counts as neither authenticating nor an error, so input is
    /// accepted from the first display.
    /// </summary>
    private ChangeUserResult _backingFieldChangeUserResult = new(ChangeUserState.None, null);

    private IAsyncCommand? _backingFieldCancelCommand;
    private IAsyncCommand? _backingFieldsAuthenticateCommand;

    private IAsyncCommand? _backingFieldOpenLicenseFileDialogCommand;
    #endregion

    /// <summary>
    /// The order of the two calls matters. The Energos branch reads IsApplicationLicenseAvailable
    /// before EnableApplicationLicenseIfAvailable has set it, and it is still false here, so
    /// LicenseFile is chosen at construction.
    /// </summary>
    public ChangeUserDialogViewModel(IBoilerConnection connection) : base(connection.ConnectionLogger)
    {
        _connection = connection;
        EnableSupportedAuthenticationModes(connection.ConnectionInfo.ControllerType);
        EnableApplicationLicenseIfAvailable();
    }

    #region Methods
    /// <summary>
    /// Re-evaluates the modes and the license each time the dialog is resumed, because the
    /// connection's controller type, its current user or the application license may have changed.
    /// The license flag set during construction is now in place, so an Energos connection can pick
    /// ApplicationLicense at this point.
    /// </summary>
    public override Task OnResumeAsync()
    {
        LogOnResume();

        EnableSupportedAuthenticationModes(_connection.ConnectionInfo.ControllerType);
        EnableApplicationLicenseIfAvailable();

        // Runs validation explicitly because the setters above return early when a value is
        // unchanged, and in that case they would not revalidate.
        CheckAllFieldsValid();

        return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
        LogOnSuspend();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Available means the license handler from the container has a non-null
    /// LicenseFileVisualization4. The setter revalidates, so ApplicationLicense mode becomes valid
    /// or invalid as soon as this changes.
    /// </summary>
    private void EnableApplicationLicenseIfAvailable()
    {
        ISoftwareLicenseHandler licenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
        IsApplicationLicenseAvailable = licenseHandler.LicenseFileVisualization4 != null;
    }

    /// <summary>
    /// Each known controller type sets the three support flags and a default mode. Any other type
    /// throws ArgumentOutOfRangeException, and that exception reaches the constructor or
    /// OnResumeAsync.
    /// </summary>
    private void EnableSupportedAuthenticationModes(BoilerControllerType type)
    {
        switch (type)
        {
            case BoilerControllerType.Saphir:
                IsUserCodeSupported = true;
                IsUsernameAndPasswordSupported = false;
                IsLicenseSupported = false;
                SelectedAuthenticationMode = AuthenticationMode.UserCode;
                break;

            case BoilerControllerType.Sigma:
                IsUserCodeSupported = true;
                IsUsernameAndPasswordSupported = false;
                IsLicenseSupported = false;
                SelectedAuthenticationMode = AuthenticationMode.UserCode;
                break;
            case BoilerControllerType.Energos:
                IsUserCodeSupported = false;
                IsUsernameAndPasswordSupported = false;
                IsLicenseSupported = true;
                // Prefers the application license when one was found and otherwise falls back to
                // asking for a license file.
                SelectedAuthenticationMode = IsApplicationLicenseAvailable
                    ? AuthenticationMode.ApplicationLicense
                    : AuthenticationMode.LicenseFile;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, "Boiler controller type not supported!");
        }

        // Runs after the switch so that a permission change, where possible, overrides the default
        // mode chosen above.
        User? user = _connection.StatusInfo.CurrentUser;
        if (user != null && user.DoesSupportsDifferentPermissionLevels)
        {
            // Builds the permission range from the user's minimum to maximum and leaves out
            // StatusInfo and Upgrade, so neither can be picked here.
            AvailablePermissions = user.MinimumPermission
                .GetEnumValuesRange(user.MaximumPermission)
                .Where(x => x != Permission.StatusInfo && x != Permission.Upgrade)
                .ToList();

            // A range containing only the excluded values yields an empty list. The dialog then
            // stays in the controller's default mode, and AvailablePermissions holds that empty
            // list rather than null.
            IsPermissionChangeSupported = AvailablePermissions.Count > 0;
            if (IsPermissionChangeSupported)
            {
                SelectedPermission = user.CurrentPermission;
                SelectedAuthenticationMode = AuthenticationMode.PermissionChange;
            }
        }
        else
        {
            // Covers both no logged-in user and a user without different permission levels.
            IsPermissionChangeSupported = false;
            AvailablePermissions = null;
        }
    }

    /// <summary>
    /// Runs one authentication attempt and stores each stage in ChangeUserResult, so the bound view
    /// follows along. It returns the final stored result instead of throwing, because every failure
    /// is turned into a state.
    /// </summary>
    private async Task<ChangeUserResult> ChangeUserAsync(IBoilerConnection settings)
    {
        // Switching to Authenticate disables input and makes CancelCommand cancel the request
        // instead of closing the dialog.
        ChangeUserResult = new ChangeUserResult(ChangeUserState.Authenticate);
        try
        {
            // A source left over from an earlier attempt is disposed before it is replaced, so
            // only one token is ever live.
            if (_cancellationTokenSource != null)
            {
                Logger.Warn("Cancellation token source was not null while creating a new one.");
                _cancellationTokenSource.SafeDispose();
            }

            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _cancellationTokenSource.Token;

            // Get credentials.
            LoginCredentials? credentials = await GetLoginCredentialsAsync().ConfigureAwait(true);
            // Null credentials mean the input could not be turned into credentials, for example a
            // user code that is not a number or a license file that did not load.
            if (credentials == null)
            {
                ChangeUserState state = ChangeUserState.InvalidCredentials;
                // For the two license modes the failure is reported as LicenseLoadFailed, because
                // null then comes from license loading and not from what the user typed.
                if (SelectedAuthenticationMode == AuthenticationMode.ApplicationLicense ||
                    SelectedAuthenticationMode == AuthenticationMode.LicenseFile)
                {
                    state = ChangeUserState.LicenseLoadFailed;
                }

                // User input not available (invalid input format or license file not loaded).
                ChangeUserResult = new ChangeUserResult(state);
            }
            else
            {
                // Authenticate.
                ChangeUserResult result = await _model.ChangeUserAsync(settings, credentials, cancellationToken).ConfigureAwait(false);
                // The model's result, which may be Success or any error state, becomes the dialog
                // state.
                ChangeUserResult = result;
            }
        }
        catch (TaskCanceledException)
        {
            // A cancelled request lands here after CancelCommand has set Cancelling. Other
            // exception types go to the general handler below.
            ChangeUserResult = new ChangeUserResult(ChangeUserState.Cancelled);
        }
        catch (Exception exception)
        {
            Logger.Error("Error occurred while creating connection with authentication", exception);
            // The exception is kept in the result so the view can report it.
            HandleExceptionOnCreatingConnection(exception);
        }
        finally
        {
            // Clearing the field in every outcome lets CancelCommand tell later that no request is
            // running.
            _cancellationTokenSource.SafeDispose();
            _cancellationTokenSource = null;
        }

        // Returns the property rather than a local value, because the catch blocks also set the
        // state through it.
        return ChangeUserResult;
    }

    /// <summary>
    /// Maps the selected mode to a credentials object. Null signals unusable input, and an unknown
    /// mode throws NotSupportedException, which ChangeUserAsync reports as an error state.
    /// </summary>
    private async Task<LoginCredentials?> GetLoginCredentialsAsync()
    {
        switch (SelectedAuthenticationMode)
        {
            case AuthenticationMode.UserCode:
                // UserCode is assumed non-null because validation requires a non-empty code before
                // this runs. For example "0042" parses to 42, while "12a" fails and returns null.
                if (int.TryParse(UserCode!.ToPlainString(), out int userNumber))
                {
                    return new UserCodeCredentials(userNumber);
                }

                return null;

            case AuthenticationMode.UserAndPassword:
                return GetUserAndPasswordCredentials();

            case AuthenticationMode.LicenseFile:
                // The load result is returned as given; a null result is reported by the caller as
                // LicenseLoadFailed.
                return await ConnectionEstablishmentModel.LoadLicenseFileContentAsync(LicenseFilename!).ConfigureAwait(false);

            case AuthenticationMode.ApplicationLicense:
                return new ProgramLicenseFileCredentials();

            case AuthenticationMode.PermissionChange:
                // No secret is needed, because the already logged-in user only asks for
                // SelectedPermission.
                return new ChangePermissionAlreadyLoggedInCredentials(SelectedPermission);

            default:
                throw new NotSupportedException($"Authentication mode {SelectedAuthenticationMode} not supported or implemented yet.");
        }
    }

    /// <summary>
    /// A missing username becomes an empty string and surrounding whitespace is trimmed. The
    /// password is copied and the copy made read-only, so the credentials keep their own instance
    /// apart from the bound field that Dispose releases.
    /// </summary>
    private UserAndPasswordCredentials GetUserAndPasswordCredentials()
    {
        string? username = Username?.Trim() ?? string.Empty;
        SecureString? password = _backingFieldPassword?.Copy();
        password?.MakeReadOnly();

        return new UserAndPasswordCredentials(username, password);
    }

    /// <summary>
    /// Each mode checks only what it needs: presence of input, not its format. A non-numeric user
    /// code or a license filename that does not exist therefore passes here and fails later during
    /// authentication.
    /// </summary>
    private void CheckAllFieldsValid()
    {
        switch (SelectedAuthenticationMode)
        {
            case AuthenticationMode.UserCode:
                // The property pattern is false for null as well as for an empty code.
                AreAllFieldsValid = _backingFieldUserCode is { Length: > 0 };
                break;

            case AuthenticationMode.LicenseFile:
                AreAllFieldsValid = !string.IsNullOrEmpty(_backingFieldLicenseFilename);
                break;

            case AuthenticationMode.UserAndPassword:
                AreAllFieldsValid = !string.IsNullOrEmpty(_backingFieldUsername)
                                    && _backingFieldPassword is { Length: > 0 };
                break;

            case AuthenticationMode.ApplicationLicense:
                // Application-license mode needs no input, so it is valid only when a license was
                // found.
                AreAllFieldsValid = IsApplicationLicenseAvailable;
                break;
            case AuthenticationMode.PermissionChange:
                // A permission change always has a selected permission, so no input can be
                // missing.
                AreAllFieldsValid = true;
                break;
            
            default:
                Logger.Error($"[{nameof(CheckAllFieldsValid)}] Reached unexpected state. AuthenticationMode={SelectedAuthenticationMode}");
                AreAllFieldsValid = false;
                break;
        }
    }

    /// <summary>
    /// Matches the exception by its simple type name, without a type reference, so only an
    /// exception whose runtime type carries exactly that name counts as a timeout. Every other
    /// exception becomes UnknownError.
    /// </summary>
    private void HandleExceptionOnCreatingConnection(Exception e)
    {
        ChangeUserResult = e.GetType().Name == "ExtendedSocketException" 
            ? new ChangeUserResult(ChangeUserState.Timeout, e) 
            : new ChangeUserResult(ChangeUserState.UnknownError, e);
    }
    #endregion

    #region Properties
    /// <summary>
    /// Changing the mode revalidates, because each mode requires different fields.
    /// </summary>
    public AuthenticationMode SelectedAuthenticationMode
    {
        get => _backingFieldSelectedAuthenticationMode;
        set
        {
            if (_backingFieldSelectedAuthenticationMode == value)
                return;

            _backingFieldSelectedAuthenticationMode = value;
            RaisePropertyChanged();

            CheckAllFieldsValid();
        }
    }

    public bool IsUserCodeSupported
    {
        get => _backingFieldIsUserCodeSupported;
        private set
        {
            if (_backingFieldIsUserCodeSupported == value)
                return;

            _backingFieldIsUserCodeSupported = value;
            RaisePropertyChanged();
        }
    }

    public bool IsUsernameAndPasswordSupported
    {
        get => _backingFieldIsUsernameAndPasswordSupported;
        set
        {
            if (_backingFieldIsUsernameAndPasswordSupported == value)
                return;

            _backingFieldIsUsernameAndPasswordSupported = value;
            RaisePropertyChanged();
        }
    }

    public bool IsLicenseSupported
    {
        get => _backingFieldIsLicenseSupported;
        set
        {
            if (_backingFieldIsLicenseSupported == value)
                return;

            _backingFieldIsLicenseSupported = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Revalidates because ApplicationLicense mode depends only on this flag.
    /// </summary>
    public bool IsApplicationLicenseAvailable
    {
        get => _backingFieldIsApplicationLicenseAvailable;
        private set
        {
            if (_backingFieldIsApplicationLicenseAvailable == value)
                return;

            _backingFieldIsApplicationLicenseAvailable = value;
            RaisePropertyChanged();

            CheckAllFieldsValid();
        }
    }

    public bool IsPermissionChangeSupported
    {
        get => _backingFieldIsPermissionChangeSupported;
        set
        {
            if (_backingFieldIsPermissionChangeSupported == value)
                return;

            _backingFieldIsPermissionChangeSupported = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// The list built in EnableSupportedAuthenticationModes comes from ToList, and List&lt;T&gt;
    /// compares by reference in Equals, so every rebuild raises a change even if the contents are
    /// the same.
    /// </summary>
    public IList<Permission>? AvailablePermissions
    {
        get => _backingFieldAvailablePermissions;
        private set
        {
            if (Equals(_backingFieldAvailablePermissions, value))
                return;

            _backingFieldAvailablePermissions = value;
            RaisePropertyChanged();
        }
    }

    public Permission SelectedPermission
    {
        get => _backingFieldSelectedPermission;
        set
        {
            if (_backingFieldSelectedPermission == value)
                return;

            _backingFieldSelectedPermission = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// The setter compares references, so it revalidates only when a different SecureString
    /// instance is assigned.
    /// </summary>
    public SecureString? UserCode
    {
        get => _backingFieldUserCode;
        set
        {
            if (_backingFieldUserCode == value)
                return;

            _backingFieldUserCode = value;
            RaisePropertyChanged();

            CheckAllFieldsValid();
        }
    }

    /// <summary>
    /// Holds the path chosen in the file dialog or typed by the user. GetLoginCredentialsAsync
    /// loads the file when LicenseFile mode is used.
    /// </summary>
    public string? LicenseFilename
    {
        get => _backingFieldLicenseFilename;
        set
        {
            if (_backingFieldLicenseFilename == value)
                return;

            _backingFieldLicenseFilename = value!;
            RaisePropertyChanged();

            CheckAllFieldsValid();
        }
    }

    public string? Username
    {
        get => _backingFieldUsername;
        set
        {
            if (_backingFieldUsername == value)
                return;

            _backingFieldUsername = value!;
            RaisePropertyChanged();

            CheckAllFieldsValid();
        }
    }

    public SecureString? Password
    {
        get => _backingFieldPassword;
        set
        {
            if (_backingFieldPassword == value)
                return;

            _backingFieldPassword = value;
            RaisePropertyChanged();

            CheckAllFieldsValid();
        }
    }

    /// <summary>
    /// This flag and the two below have no backing fields. The ChangeUserResult setter raises their
    /// change notifications.
    /// </summary>
    public bool IsAuthenticating => CurrentState == ChangeUserState.Authenticate;

    public bool IsCancelling => CurrentState == ChangeUserState.Cancelling;

    /// <summary>
    /// Input is blocked only during Authenticate and Cancelling. It comes back for every final
    /// state, including errors, so the user can retry.
    /// </summary>
    public bool DoAcceptUserInput => CurrentState is not ChangeUserState.Cancelling and not ChangeUserState.Authenticate;

    public ChangeUserState CurrentState => ChangeUserResult.Result;

    /// <summary>
    /// Lists the states that count as a failed attempt. None, Authenticate, Cancelling, Cancelled
    /// and Success are not errors.
    /// </summary>
    public bool HasAuthenticationError
    {
        get
        {
            return CurrentState == ChangeUserState.UnknownError
                   || CurrentState == ChangeUserState.InvalidCredentials
                   || CurrentState == ChangeUserState.Timeout
                   || CurrentState == ChangeUserState.LicenseLoadFailed
                   || CurrentState == ChangeUserState.LicenseNotAllowedDomainRestriction
                   || CurrentState == ChangeUserState.LicenseInvalidContent
                   || CurrentState == ChangeUserState.LicenseNotValidYet
                   || CurrentState == ChangeUserState.LicenseExpired
                   || CurrentState == ChangeUserState.LicenseInvalidCertificate
                   || CurrentState == ChangeUserState.LicenseNoRootCA
                   || CurrentState == ChangeUserState.LicenseInvalidSignature;
        }
    }

    public bool AreAllFieldsValid
    {
        get => _backingFieldAreAllFieldsValid;
        set
        {
            if (_backingFieldAreAllFieldsValid == value)
                return;

            _backingFieldAreAllFieldsValid = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// The single source for the dialog state. Each assignment also notifies every derived flag,
    /// because the view cannot observe them otherwise.
    /// </summary>
    private ChangeUserResult ChangeUserResult
    {
        get => _backingFieldChangeUserResult;
        set
        {
            if (_backingFieldChangeUserResult == value)
                return;

            _backingFieldChangeUserResult = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(CurrentState));
            RaisePropertyChanged(nameof(HasAuthenticationError));
            RaisePropertyChanged(nameof(IsCancelling));
            RaisePropertyChanged(nameof(IsAuthenticating));
            RaisePropertyChanged(nameof(DoAcceptUserInput));
        }
    }

    public override string? WindowTitle => ViewLocalizationManager.Instance.TXT_AUTHENTICATE_CONNECTION;
    #endregion

    #region Commands
    /// <summary>
    /// Does two jobs. During an attempt it requests cancellation, and at any other time it closes
    /// the dialog with Cancel.
    /// </summary>
    public IAsyncCommand CancelCommand => _backingFieldCancelCommand ??= new AsyncCommand(() =>
                                                                                               {
                                                                                                   if (IsAuthenticating)
                                                                                                   {
                                                                                                       try
                                                                                                       {
                                                                                                           // The source can be null if the attempt has just
                                                                                                           // finished and its finally block has already cleared
                                                                                                           // it.
                                                                                                           if (_cancellationTokenSource == null)
                                                                                                           {
                                                                                                               Logger.Warn("Failed to cancel connect. CancellationTokenSource was null.");
                                                                                                               return;
                                                                                                           }

                                                                                                           // Sets Cancelling before triggering the token so the
                                                                                                           // view shows it right away. ChangeUserAsync later
                                                                                                           // stores Cancelled if the request ends by
                                                                                                           // cancellation, or the model's result if it
                                                                                                           // completes anyway.
                                                                                                           ChangeUserResult = new ChangeUserResult(ChangeUserState.Cancelling);
                                                                                                           _cancellationTokenSource.Cancel();
                                                                                                       }
                                                                                                       catch (Exception e)
                                                                                                       {
                                                                                                           Logger.Error("Failed to cancel connect.", e);
                                                                                                       }
                                                                                                   }
                                                                                                   else
                                                                                                   {
                                                                                                       // Completes the dialog only if a completion source
                                                                                                       // is set.
                                                                                                       Completion?.TrySetResult(DialogResult.Cancel);
                                                                                                   }
                                                                                               }, this);

    /// <summary>
    /// Validates again before starting, because the command can run while the stored flag is out of
    /// date. Only a Success result closes the dialog with OK, and any other result leaves it open
    /// showing its state.
    /// </summary>
    public IAsyncCommand AuthenticateCommand => _backingFieldsAuthenticateCommand ??= new AsyncCommand(async () =>
                                                                                                           {
                                                                                                               // Manual validation.
                                                                                                               CheckAllFieldsValid();

                                                                                                               if (AreAllFieldsValid)
                                                                                                               {
                                                                                                                   ChangeUserResult authenticateResult = await ChangeUserAsync(_connection).ConfigureAwait(true);

                                                                                                                   if (authenticateResult.Result == ChangeUserState.Success)
                                                                                                                   {
                                                                                                                       // Authentication successful.
                                                                                                                       Completion?.TrySetResult(DialogResult.OK);
                                                                                                                   }
                                                                                                               }
                                                                                                           }, this);

    public IAsyncCommand OpenLicenseFileDialogCommand => _backingFieldOpenLicenseFileDialogCommand ??= new AsyncCommand(() =>
                                                                                                                      {
                                                                                                                          // The filter offers .lic files first and all files
                                                                                                                          // second, with localized labels.
                                                                                                                          OpenFileDialog openFileDialog = new()
                                                                                                                                                          {
                                                                                                                                                              Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_LIC_FILES} (.lic)|*.lic" +
                                                                                                                                                                       $"|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*"
                                                                                                                                                          };

                                                                                                                          // Any result other than OK leaves the filename and
                                                                                                                          // mode unchanged.
                                                                                                                          if (openFileDialog.ShowDialogCentered() != DialogResult.OK)
                                                                                                                              return;
                                                                                                                          // Both assignments revalidate. Switching to
                                                                                                                          // LicenseFile afterwards makes the chosen file the
                                                                                                                          // active credential source even if another mode was
                                                                                                                          // selected before.
                                                                                                                          LicenseFilename = openFileDialog.FileName;
                                                                                                                          SelectedAuthenticationMode = AuthenticationMode.LicenseFile;
                                                                                                                      }, this);
    #endregion

    #region IDisposable
    /// <summary>
    /// Releases the cancellation source and both bound SecureStrings and clears the fields.
    /// Credentials already built hold their own password copy, so releasing the password here does
    /// not affect them.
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
    #endregion
}
