/*
 * Tests that an unsigned licence is refused when it is taken in as the settings dialog does. The
 * licence file is loaded into a temporary handler, which transfers it to the app's shared handler.
 * The test then expects the licence to check as Invalid and to report no user. Trending and scheme
 * features must stay off, and a trend import must be refused for lacking a licence.
 */
using Common.Licensing;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.Licensing;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// A licence file that no certificate under the pinned root signed, taken in as the settings dialog does.
/// </summary>
public class LicensingTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("licensing-tests").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task UnsignedLicense_IsRefused_AndTheLicensedFeaturesStayLocked()
    {
        string path = Path.Combine(_directory, "visualization.lic");
        // The XML grants features but carries no signature.
        File.WriteAllText(path, """
            <FroAccess>
              <User><Id>user@example.test</Id></User>
              <Validity><DateOfIssue>2020-01-01T00:00:00</DateOfIssue><DateOfExpiry>2099-01-01T00:00:00</DateOfExpiry></Validity>
              <Visualization4><Visu4 Value="true" /><Trending Value="true" /><Scheme Value="true" /></Visualization4>
            </FroAccess>
            """);
        var candidate = new TemporarySoftwareLicenseHandler(false);

        candidate.LoadLicense(path);
        // Moves the candidate licence into the shared handler that the rest of the app reads.
        candidate.TransferLicenseTo(AppServices.Get<ISoftwareLicenseHandler>());

        Assert.Equal(LicenseResult.Invalid, AppServices.Get<ISoftwareLicenseHandler>().CheckLicense());
        Assert.Null(AppServices.Get<ISoftwareLicenseHandler>().GetValidLicenseFileUser());
        var features = AppServices.Get<ILicensedFeaturesHandler>();
        Assert.False(features.IsTrending);
        Assert.False(features.IsScheme);
        string trend = Path.Combine(_directory, "trend.csv");
        // An empty file is enough, since the import must stop at the licence check with
        // InsufficientLicense rather than with a content error.
        File.WriteAllText(trend, string.Empty);
        Assert.Equal(ImportResultCode.InsufficientLicense, (await AppServices.Get<IDataSourceManager>().ImportDataSourceAsync(trend, false)).ResultCode);
    }
}
