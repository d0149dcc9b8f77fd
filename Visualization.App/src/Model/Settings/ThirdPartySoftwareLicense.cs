namespace Visualization.App.Model.Settings;

/// <summary>
/// A third-party library the app ships, with the licence it comes under.
/// </summary>
public class ThirdPartySoftwareLicense
{
    public ThirdPartySoftwareLicense(string name, SoftwareLicenseTypeEnum licenseType)
    {
        Name = name;
        LicenseType = licenseType;
    }

    public string Name { get; }

    public SoftwareLicenseTypeEnum LicenseType { get; }
}
