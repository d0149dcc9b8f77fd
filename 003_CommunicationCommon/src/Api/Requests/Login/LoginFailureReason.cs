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
        UnknownError = 8
    }
}
