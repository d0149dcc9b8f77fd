/*
 * The reasons a login can fail, numbered 0 to 16, with aliases for the names the REST client and
 * the app use.
 */
namespace Communication.Common.Api.Requests.Login
{
    public enum LoginFailureReason
    {
        None = 0,
        InvalidCredentials = 1,
        LicenseInvalidContent = 2,
        LicenseNotValidYet = 3,
        LicenseExpired = 4,
        LicenseInvalidCertificate = 5,
        LicenseNoRootCA = 6,
        LicenseInvalidSignature = 7,
        UnknownError = 8,
        CredentialsMissing = 9,
        ChangePasswordAge = 10,
        ChangePasswordReset = 11,
        UserLockedAfterInvalidAttempts = 12,
        UserLockTimeout = 13,
        UserInactivityTimeout = 14,
        UserDeactivated = 15,
        LicenseEmpty = 16,

        // Names the REST client uses for the reasons above
        IncorrectUserNameOrPassword = InvalidCredentials,
        InvalidLicenseContent = LicenseInvalidContent,
        /// <summary>
        /// Maps to LicenseInvalidContent (2), not InvalidCredentials (1).
        /// </summary>
        InvalidCredentialsContent = LicenseInvalidContent,
        NotValidYet = LicenseNotValidYet,
        LicenseNotYetValid = LicenseNotValidYet,
        Expired = LicenseExpired,
        InvalidCertificate = LicenseInvalidCertificate,
        NoRootCA = LicenseNoRootCA,
        NoRootCaFound = LicenseNoRootCA,
        NoRootCertificate = LicenseNoRootCA,
        InvalidSignature = LicenseInvalidSignature,
        /// <summary>
        /// InvalidLicense, InternalError, Usb and Unknown all collapse into UnknownError (8), so
        /// once converted they can no longer be told apart.
        /// </summary>
        InvalidLicense = UnknownError,
        InternalError = UnknownError,
        Usb = UnknownError,
        Unknown = UnknownError,

        // Names the app uses
        PasswordInvalid = InvalidCredentials,
        LicenseCertificateInvalid = LicenseInvalidCertificate,
        LicenseRootCertificateNotSet = LicenseNoRootCA,
        LicenseSignatureInvalid = LicenseInvalidSignature
    }
}
