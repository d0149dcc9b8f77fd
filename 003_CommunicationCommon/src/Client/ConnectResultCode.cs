namespace Communication.Common.Client
{
    /// <summary>
    /// Values are explicit and contiguous from 0 to 29. Keep existing numbers when adding new
    /// codes.
    /// </summary>
    public enum ConnectResultCode
    {
        Init = 0,
        UnknownError = 1,
        Success = 2,
        ConnectionLost = 3,
        NotReachable = 4,
        ProtocolError = 5,
        ControllerTypeIncompatible = 6,
        InvalidLoginCredentials = 7,
        Cancelled = 8,
        LanguageFileError = 9,
        ConflictingCacheKey = 10,
        InterfaceError = 11,
        NoLicense = 12,
        TimeDifference = 13,
        VersionIncompatibleDeviceProtocolOutdated = 14,
        VersionIncompatibleVisuUpdateRequired = 15,
        InvalidServerCertificate = 16,
        RequiresAutoReconnect = 17,
        LoginLicenseInvalidContent = 18,
        LoginLicenseNotValidYet = 19,
        LoginLicenseExpired = 20,
        LoginLicenseInvalidCertificate = 21,
        LoginLicenseNoRootCA = 22,
        LoginLicenseInvalidSignature = 23,
        LoginLicenseLoadFailed = 24,
        LoginLicenseNotAllowedDomainRestriction = 25,
        SystemLocked = 26,
        MissingDeviceId = 27,
        PairingFailed = 28,
        InvalidLicenseDueToControllerDateTime = 29,
    }
}
