using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Common.Licensing;

/// <summary>
/// The software licence of this installation: loading, checking, storing and deleting the licence
/// file, and the demo and read-only modes.
/// </summary>
public interface ISoftwareLicenseHandler
{
    event EventHandler OnLicenseLoader;

    bool IsLicenseLoaded { get; }

    LicenseFileUser LicenseUser { get; }

    LicenseFileValidity LicenseValidity { get; }

    LicenseFileRights LicenseFileRights { get; }

    LicenseFileVisualization4 LicenseFileVisualization4 { get; }

    void LoadLicense(string licenseFile);

    void LoadSavedLicense();

    LicenseResult CheckLicense();

    LicenseResult CheckLicense(DateTime date);

    void SaveLicenseInSystem();

    void DeleteLicense();

    SecureString GetLicenseFileContent();

    LicenseFileRights GetValidLicenseFileRights();

    LicenseFileUser GetValidLicenseFileUser();

    X509Certificate2 GetClientCertificate();

    bool IsDemoAvailable();

    bool IsDemoModeActive();

    bool UseDemoMode();

    bool IsReadonlyModeActive();

    void UseReadonlyMode();
}
