/*
 * Models the login and logout exchange. Each kind of login has its own LoginCredentials subclass,
 * which travels inside a LoginRequest; the request passes itself to ApiClient.ProcessRequest and
 * gets back a LoginResponse with the granted permission, a failure reason and optionally a User.
 * Credentials that hold a SecureString dispose it in Dispose and clone by copying it, so a clone
 * and its source can be disposed separately. LoginResponse has one constructor per outcome, and
 * each sets fixed defaults for the fields it does not receive. User holds the current permission,
 * the range of levels the account may switch between, and descriptive details that ToString
 * renders.
 */
using Common.Licensing;
using Communicator.Response;
using System;
using System.Globalization;
using System.Security;
using System.Text;
using System.Threading;

namespace Communication.Common.Api.Requests.Login
{
    #region Credentials

    public abstract class LoginCredentials : ICloneable
    {
        /// <summary>
        /// The first five members are numbered 0 to 4 by position, and the aliases below reuse
        /// those numbers. LicenseFile and ChangePermissionWithPassword both equal License (2), so
        /// they cannot be told apart at runtime or used as separate case labels in one switch.
        /// </summary>
        public enum CredentialsType
        {
            UserCode = 0,
            UserAndPassword,
            License,
            ChangePermissionAlreadyLoggedIn,
            Pairing,

            // Names the REST client and the app use for the kinds above
            LicenseFile = License,
            ChangePermissionWithPassword = License,
            ChangePermissionWithAlreadyLoggedInUser = ChangePermissionAlreadyLoggedIn
        }

        /// <summary>
        /// Set once by each subclass constructor and never changed afterwards.
        /// </summary>
        public CredentialsType Type { get; }

        protected LoginCredentials(CredentialsType type)
        {
            Type = type;
        }

        /// <summary>
        /// Each subclass returns a new instance of its own type. Subclasses holding a SecureString
        /// copy it, so the clone does not share the secret's lifetime.
        /// </summary>
        public abstract object Clone();
    }

    public class UserCodeCredentials : LoginCredentials
    {
        public int UserCode { get; }

        public UserCodeCredentials(int userCode) : base(CredentialsType.UserCode)
        {
            UserCode = userCode;
        }

        public override object Clone()
        {
            return new UserCodeCredentials(UserCode);
        }
    }

    /// <summary>
    /// Base for license-based logins. Subclasses supply the parsed license through LicenseContent
    /// and may override LicenseFileContent. The base getter is never assigned, so it stays null
    /// unless a subclass overrides it.
    /// </summary>
    public abstract class LicenseCredentialsBase : LoginCredentials
    {
        public abstract LicenseFileVisualization4 LicenseContent { get; }

        public virtual SecureString LicenseFileContent { get; }

        protected LicenseCredentialsBase(CredentialsType type) : base(type)
        {
        }
    }

    public sealed class LicenseFileCredentials : LicenseCredentialsBase, IDisposable
    {
        /// <summary>
        /// Cache for LicenseContent; it stays null until a parse returns a non-null Visualization4.
        /// </summary>
        private LicenseFileVisualization4 _licenseContent;

        public string LicenseFilePath { get; }

        public override SecureString LicenseFileContent { get; }

        /// <summary>
        /// Both arguments are required. The SecureString is stored as given, not copied, and this
        /// object disposes it in Dispose, so the caller should not keep using it after that.
        /// </summary>
        public LicenseFileCredentials(SecureString licenseFile, string licenseFilePath) : base(CredentialsType.License)
        {
            LicenseFileContent = licenseFile ?? throw new ArgumentNullException(nameof(licenseFile));
            LicenseFilePath = licenseFilePath ?? throw new ArgumentNullException(nameof(licenseFilePath));
        }

        //IDisposable state
        private bool _isDisposed;
        /// <summary>
        /// After the first call, later calls return early. Once disposed, Clone throws, because
        /// copying a disposed SecureString raises ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            // Check to see if Dispose has already been called.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;

            LicenseFileContent?.Dispose();
        }

        public override object Clone()
        {
            // Copy gives the clone its own SecureString, so disposing either instance leaves the
            // other usable.
            return new LicenseFileCredentials(LicenseFileContent.Copy(), LicenseFilePath);
        }


        public override LicenseFileVisualization4 LicenseContent
        {
            get
            {
                // Parses the license text on first access and caches the Visualization4 part. If
                // parsing yields null, or the result has no Visualization4, the cache stays null
                // and the next access parses again.
                return _licenseContent ??= FileHandling.ReadLicense(LicenseFileContent)
                    ?.Visualization4;
            }
        }
    }

    /// <summary>
    /// Credentials for a user name and password login. The password is held only as a SecureString,
    /// which Dispose frees.
    /// </summary>
    public sealed class UserAndPasswordCredentials : LoginCredentials, IDisposable
    {
        public string User { get; }

        public SecureString Password { get; }


        public UserAndPasswordCredentials(string user, SecureString password) : base(CredentialsType.UserAndPassword)
        {
            User = user ?? throw new ArgumentNullException(nameof(user));
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }

        /// <summary>
        /// Overload for a plain-text password. Password is checked before user, so if both are null
        /// the exception names password. The characters are copied one by one into a new
        /// SecureString, which is then made read-only so it cannot be appended to later.
        /// </summary>
        public UserAndPasswordCredentials(string user, string password) : base(CredentialsType.UserAndPassword)
        {
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            User = user ?? throw new ArgumentNullException(nameof(user));
            Password = new SecureString();
            foreach (var character in password.ToCharArray())
            {
                Password.AppendChar(character);
            }

            Password.MakeReadOnly();
        }

        //IDisposable state
        private bool _isDisposed;
        /// <summary>
        /// A second call does nothing. After the first call Password is disposed, so Clone fails
        /// from then on.
        /// </summary>
        public void Dispose()
        {
            // Check to see if Dispose has already been called.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;

            Password?.Dispose();
        }

        public override object Clone()
        {
            // Copy makes an independent SecureString, so the clone needs its own Dispose.
            return new UserAndPasswordCredentials(User, Password.Copy());
        }
    }

    /// <summary>
    /// Asks to switch permission within the current session. It carries only the target permission
    /// and no secret, so it needs no Dispose.
    /// </summary>
    public class ChangePermissionAlreadyLoggedInCredentials : LoginCredentials
    {
        public Permission RequestedPermission { get; }

        public ChangePermissionAlreadyLoggedInCredentials(Permission permission) : base(CredentialsType.ChangePermissionAlreadyLoggedIn)
        {
            RequestedPermission = permission;
        }

        public override object Clone()
        {
            return new ChangePermissionAlreadyLoggedInCredentials(RequestedPermission);
        }
    }

    #endregion

    public sealed class LoginRequest : AbstractRequest
    {
        public LoginCredentials Credentials { get; }

        public LoginRequest(LoginCredentials credentials, CancellationToken cancellationToken = default(CancellationToken)) :
            base(cancellationToken)
        {
            // The credentials are stored as given, neither cloned nor null-checked.
            Credentials = credentials;
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        /// <summary>
        /// Builds a response carrying only the status code; LoginResponse's status-code constructor
        /// supplies the defaults for the other fields.
        /// </summary>
        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new LoginResponse(statusCode);
        }
    }

    public sealed class LoginResponse : AbstractResponse
    {
        public LoginFailureReason LoginFailureReason { get; }

        public Permission Permission { get; }

        public User UserInfo { get; }

        /// <summary>
        /// Success outcome with an explicit permission. The user info may be null, and
        /// LoginFailureReason keeps its enum default.
        /// </summary>
        public LoginResponse(Permission permission, User userInfo = null) : base(ResponseState.StatusCode.Success)
        {
            Permission = permission;
            UserInfo = userInfo;
        }

        /// <summary>
        /// Success outcome derived from the user. The permission is copied from
        /// userInfo.CurrentPermission, so the two always agree.
        /// </summary>
        public LoginResponse(User userInfo) : base(ResponseState.StatusCode.Success)
        {
            if (userInfo == null)
            {
                throw new ArgumentNullException(nameof(userInfo));
            }

            LoginFailureReason = LoginFailureReason.None;
            Permission = userInfo.CurrentPermission;
            UserInfo = userInfo;
        }

        /// <summary>
        /// Rejected login: the status is Unauthorized, the permission is Permission.None, and there
        /// is no user info.
        /// </summary>
        public LoginResponse(LoginFailureReason failureReason) : base(ResponseState.StatusCode.Unauthorized)
        {
            LoginFailureReason = failureReason;
            Permission = Permission.None;
        }

        /// <summary>
        /// Status-only outcome. Permission is Everyone here, not None as on the Unauthorized path.
        /// The failure reason is None only for Success, and any other code, for example Timeout,
        /// becomes UnknownError.
        /// </summary>
        public LoginResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            Permission = Permission.Everyone;
            LoginFailureReason = responseCode == ResponseState.StatusCode.Success
                ? LoginFailureReason.None
                : LoginFailureReason.UnknownError;
        }
    }

    public sealed class LogoutRequest : AbstractRequest
    {
        public LogoutRequest(CancellationToken cancellationToken = default(CancellationToken)) :
            base(cancellationToken)
        {
        }

        protected override IResponse Process()
        {
            return ApiClient.ProcessRequest(this);
        }

        internal override IResponse CreateResponse(ResponseState.StatusCode statusCode)
        {
            return new LogoutResponse(statusCode);
        }
    }

    public sealed class LogoutResponse : AbstractResponse
    {
        public LogoutResponse() : base(ResponseState.StatusCode.Success)
        {
        }

        public LogoutResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
        }
    }

    /// <summary>
    /// CurrentPermission is the level active now, while MinimumPermission and MaximumPermission
    /// bound the levels the account can switch between.
    /// </summary>
    public class User
    {
        public Permission CurrentPermission { get; }

        /// <summary>
        /// This permission level only describes a base which ignores specialists with separate permission requirements.
        /// </summary>
        public Permission MaximumPermission { get; }

        /// <summary>
        /// This permission level only describes a base which ignores specialists with separate permission requirements.
        /// </summary>
        public Permission MinimumPermission { get; }

        /// <summary>
        /// This permission level only describes a base which ignores specialists with separate permission requirements.
        /// </summary>
        public bool DoesSupportsDifferentPermissionLevels => MaximumPermission != MinimumPermission;

        /// <summary>
        /// These details can be set only inside this assembly, so outside callers get them already
        /// filled in, or null where none were set.
        /// </summary>
        public string FullName { get; internal set; }
        public string Occupation { get; internal set; }
        public string UserId { get; internal set; }
        public string Company { get; internal set; }
        public DateTime? CredentialsExpiryDate { get; internal set; }

        /// <summary>
        /// Single-level account: minimum, maximum and current permission are equal, so
        /// DoesSupportsDifferentPermissionLevels is false.
        /// </summary>
        public User(Permission currentPermission)
        {
            CurrentPermission = currentPermission;
            MinimumPermission = currentPermission;
            MaximumPermission = currentPermission;
        }

        public User(Permission currentPermission, Permission minPermission, Permission maxPermission)
        {
            CurrentPermission = currentPermission;
            MinimumPermission = minPermission;
            MaximumPermission = maxPermission;
        }

        internal User(User @base, Permission currentPermission)
        {
            CurrentPermission = currentPermission;
            if (@base != null)
            {
                MinimumPermission = @base.MinimumPermission;
                MaximumPermission = @base.MaximumPermission;
                FullName = @base.FullName;
                Occupation = @base.Occupation;
                UserId = @base.UserId;
                Company = @base.Company;
                CredentialsExpiryDate = @base.CredentialsExpiryDate;
            }
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Starts with the full name followed by " as " when a name is set, then the current
        /// permission. For example, FullName "A" yields "A as " plus the permission name; without a
        /// name, only the permission name appears.
        /// </summary>
        public string ToString(bool doIncludeAllDetails)
        {
            var stringBuilder = new StringBuilder();

            if (!string.IsNullOrEmpty(FullName))
            {
                stringBuilder.Append(FullName);
                stringBuilder.Append(" as ");
            }

            stringBuilder.Append(CurrentPermission);

            // Detail mode appends each label and its value straight after the previous value. A
            // null value adds nothing after its label, and a missing expiry date prints "--".
            if (doIncludeAllDetails)
            {
                stringBuilder.Append(" ");
                stringBuilder.Append(nameof(Company)).Append(": ").Append(Company);
                stringBuilder.Append(nameof(Occupation)).Append(": ").Append(Occupation);
                stringBuilder.Append(nameof(UserId)).Append(": ").Append(UserId);
                // The invariant culture keeps the date text the same whatever the machine's
                // locale.
                stringBuilder.Append(nameof(CredentialsExpiryDate)).Append(": ").Append(CredentialsExpiryDate?.ToString(CultureInfo.InvariantCulture) ?? "--");
            }

            return stringBuilder.ToString();
        }
    }
}
