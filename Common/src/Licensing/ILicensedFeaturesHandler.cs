namespace Common.Licensing;

/// <summary>
/// Keeps the licences in use (the software licence and those of logged-in connections, each under an id) and the
/// features they unlock together.
/// </summary>
public interface ILicensedFeaturesHandler
{
    /// <summary>
    /// Raised when the unlocked features or the read-only mode change.
    /// </summary>
    event Action OnUnlockedFeaturesChanged;

    bool IsReadonlyMode { get; }

    bool IsMultiSession { get; }

    bool IsTrending { get; }

    bool IsTrendingFull { get; }

    bool IsScheme { get; }

    bool IsNotificationMail { get; }

    bool IsSystemConfigurationGet { get; }

    bool IsSystemConfigurationReSet { get; }

    bool IsSystemConfigurationFdbSend { get; }

    bool IsSystemConfigurationFdbRequestLast { get; }

    bool IsOpcUaRead { get; }

    bool IsOpcUaWrite { get; }

    bool IsServiceAccess { get; }

    bool IsFaultAcknowledge { get; }

    bool IsReSetCounters { get; }

    bool IsForceIOs { get; }

    bool IsKeepLogon { get; }

    void AddLicense(string id, LicenseFile licenseFile, bool useDemoMode, bool useReadonlyMode);

    /// <summary>
    /// Adds a connection's licence: no demo features, and the read-only mode stays as it is.
    /// </summary>
    void AddLicense(string id, LicenseFile licenseFile) => AddLicense(id, licenseFile, false, IsReadonlyMode);

    void RemoveLicense(string id);

    /// <summary>
    /// The equipment ids of all licences in use; empty when none restricts the devices.
    /// </summary>
    IReadOnlyCollection<string> GetAllowedDevices();
}
