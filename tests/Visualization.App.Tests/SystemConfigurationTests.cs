using Common;
using Communication.Legacy.Ibn.Data;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.SystemConfiguration;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// A system configuration exported to an IBN file and that file imported (behind the licence check of the import
/// manager, which no test passes). The legacy stand-in does not serve heating time lists, so the configuration is
/// built here rather than fetched live.
/// </summary>
public class SystemConfigurationTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("configuration-tests").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task ExportedConfiguration_ImportsBackWithTheSameEntries()
    {
        var model = AppServices.Get<ISystemConfigurationModel>();
        string path = Path.Combine(_directory, "plant.ibn");
        // laid out as the controller's configuration builder lays it out: menu, values, then the [CONFIG] section
        var configuration = new IbnConfiguration(new IbnFileMenuEntry[]
        {
            new() { Caption = "- Heating circuit 1" },
            new IbnFileValueEntry { Caption = string.Empty, InternalId = "P1", ValueCaption = "Flow set point", Value = "55", Unit = "°C" },
            new() { Caption = string.Empty },
            new() { Caption = string.Empty },
            new() { Caption = "[CONFIG]" },
            new IbnFileValueEntry { Caption = string.Empty, InternalId = "Group", ValueCaption = "Configuration", Value = "Option" },
            new IbnFileConfigurationCodeEntry { Caption = "Boiler", ConfigurationGroup = "Group01", ConfigurationCode = 0x12, OptionCode = 0x3, InfoText = "Pellets" }
        }, BoilerControllerType.LTC3200);

        var export = await model.ExportConfigurationAsync(path, configuration,
            FileHeader.CreateEmpty(ImportedDataSourceInfo.Category.ConfigurationIbn), null, CancellationToken.None);
        Assert.True(export.WasSuccessful, export.ResultCode + " " + export.Exception);

        var import = (await model.ImportConfigurationAsync(path, null, CancellationToken.None)).ConfigurationImportResult;

        Assert.True(import.WasSuccessful, import.ResultCode + " " + import.Exception);
        Assert.Equal(FileValidationResult.Valid, import.DataSourceInfo.FileHeader.FileValidationResult);
        var entries = Assert.IsType<IbnConfiguration>(import.Configuration).ConfigurationEntries;
        var code = Assert.Single(entries.OfType<IbnFileConfigurationCodeEntry>());
        Assert.Equal((0x12L, 0x3L), (code.ConfigurationCode, code.OptionCode));
        var value = Assert.Single(entries.OfType<IbnFileValueEntry>(), x => x.InternalId == "P1");
        Assert.Equal(("Flow set point", "55", "°C"), (value.ValueCaption, value.Value, value.Unit));
    }
}
