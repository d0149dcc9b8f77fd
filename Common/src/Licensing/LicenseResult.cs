namespace Common.Licensing;

/// <summary>
/// The outcome of checking a licence file. The app's files spell several outcomes in more than one
/// way; those spellings are aliases of the same value.
/// </summary>
public enum LicenseResult
{
    Valid,
    NotFound,
    Invalid,
    Expired,
    NotCompatible,
    DomainRestricted,
    VersionRestricted,
    CompatiblePermissionButCommercialOnly,
    CorrectCheckedForeverLicenseFile,
    WatchdogFileNotConfigured,
    HardwareWatchdogActive,
    WrongMachineId,

    SuccessfullyChecked = Valid,
    LicenseOk = Valid,
    CorrectCheckedDefaultLicenseFile = Valid,
    License_NotExisting = NotFound,
    NoLicenseFile = NotFound,
    LicenseNotFound = NotFound,
    License_Invalid = Invalid,
    LicenseInvalid = Invalid,
    InvalidFile = Invalid,
    License_Expired = Expired,
    LicenseExpired = Expired,
    EXPIRED = Expired,
    License_NotCompatible = NotCompatible,
    NoVisualizationPermission = NotCompatible,
    LicenseForbidsVisuFeature = NotCompatible,
    License_DomainRestricted = DomainRestricted,
    LicenseNotAllowed = DomainRestricted,
    License_VersionRestricted = VersionRestricted,
    VersionIncompatible = VersionRestricted,
    LicenseForbidsCurrentVersion = VersionRestricted,
}
