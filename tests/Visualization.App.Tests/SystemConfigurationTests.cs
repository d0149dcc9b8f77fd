/*
 * Runs an IBN system configuration round trip against a LegacyControllerServer. It connects with a
 * user code, reads the configuration and exports it to a file. It then imports that file, changes
 * one heating time window, sends the filtered entries back to the controller and reads the
 * configuration again. Each test instance owns its own controller server and temporary directory,
 * and Dispose releases both. The data source is closed in a finally block, so a failed assertion
 * does not leave the connection open.
 */
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Legacy.Ibn.Data;
using Communication.Manager;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.SystemConfiguration;
using LegacyController;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// The configuration page's job: the system configuration read from the legacy controller stand-in, exported to an
/// IBN file, that file imported (behind the licence check of the import manager, which no test passes) with one
/// heating time changed, transferred back and read again.
/// </summary>
public class SystemConfigurationTests : IDisposable
{
    private readonly LegacyControllerServer _controller = new();
    /// <summary>
    /// Each test instance gets a new temporary subdirectory, and Dispose deletes it recursively
    /// together with the exported file.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("configuration-tests").FullName;

    public void Dispose()
    {
        _controller.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task ConfigurationReadFromTheController_ExportsImportsAndTransfersBackAChangedHeatingTime()
    {
        var manager = AppServices.Get<IDataSourceManager>();
        var model = AppServices.Get<ISystemConfigurationModel>();
        string path = Path.Combine(_directory, "plant.ibn");
        // a service user code: the transfer needs the extended permission
        var result = await manager.OpenConnectionAsync(LiveSourceTests.Arguments(_controller.Start(), new UserCodeCredentials(2222)), AppServices.Get<ILanguageManager>(), null);
        Assert.True(result.WasSuccessful, result.ResultCode.ToString());
        string sourceId = result.DataSourceInfo.SourceId;
        try
        {
            var configuration = Assert.IsType<IbnConfiguration>(await model.GetSystemConfigurationAsync(sourceId, CancellationToken.None));
            var export = await model.ExportConfigurationAsync(path, configuration,
                FileHeader.CreateEmpty(ImportedDataSourceInfo.Category.ConfigurationIbn), null, CancellationToken.None);
            Assert.True(export.WasSuccessful, export.ResultCode + " " + export.Exception);

            var import = (await model.ImportConfigurationAsync(path, null, CancellationToken.None, true)).ConfigurationImportResult;
            Assert.True(import.WasSuccessful, import.ResultCode + " " + import.Exception);
            // The header is created empty at export and must be reported as Valid after the
            // import.
            Assert.Equal(FileValidationResult.Valid, import.DataSourceInfo.FileHeader.FileValidationResult);
            var entries = Assert.IsType<IbnConfiguration>(import.Configuration).ConfigurationEntries;
            // Configuration code entries are compared in order as (group, code, option) tuples, so
            // the import must keep both the values and the order of the exported entries.
            Assert.Equal(configuration.ConfigurationEntries.OfType<IbnFileConfigurationCodeEntry>().Select(x => (x.ConfigurationGroup, x.ConfigurationCode, x.OptionCode)),
                entries.OfType<IbnFileConfigurationCodeEntry>().Select(x => (x.ConfigurationGroup, x.ConfigurationCode, x.OptionCode)));
            // Exactly one heating time entry must have WindowId Window001. Its second phase is
            // then edited in place on the imported entry.
            var window = Assert.Single(entries.OfType<IbnFileHeatingTimeEntry>(), x => x.WindowId == "Window001");
            Assert.Equal("17:00 - 22:30", window.Phase2);
            window.Phase2 = "16:30 - 23:00";

            // what the transfer view model sends: the entries with an ID, without the section headers
            var connection = AppServices.Get<IBoilerConnectionsManager>().GetConnection(sourceId);
            // Entries whose group or window ID is the header marker are dropped, as are value
            // entries without an internal ID and every other entry type. For example, a heating
            // time entry with WindowId Window is removed while Window001 stays.
            var transfer = new IbnConfiguration(entries.Where(x => x switch
            {
                IbnFileConfigurationCodeEntry code => code.ConfigurationGroup != "Group",
                IbnFileHeatingTimeEntry time => time.WindowId != "Window",
                IbnFileValueEntry value => !string.IsNullOrWhiteSpace(value.InternalId) && value.InternalId != "Group",
                _ => false,
            }).ToList(), connection.ConnectionInfo.ControllerType);
            // The connection is locked only around the transfer call.
            model.LockConnection(connection.ConnectionInfo.ConnectionId, true);
            var response = await connection.SetSystemConfigurationAsync(new SetSystemConfigurationRequest(transfer, null));
            model.LockConnection(connection.ConnectionInfo.ConnectionId, false);
            Assert.True(response.WasSuccessful, response.StatusCode.ToString());
            // Success alone is not enough: every sent entry must be accepted, so the list of
            // failed entries has to be empty.
            Assert.Empty(response.FailedConfigurationEntryInfos);

            var readBack = Assert.IsType<IbnConfiguration>(await model.GetSystemConfigurationAsync(sourceId, CancellationToken.None));
            // Reading back from the controller shows that the new time was stored there, not only
            // held in the local object.
            Assert.Equal("16:30 - 23:00", Assert.Single(readBack.ConfigurationEntries.OfType<IbnFileHeatingTimeEntry>(), x => x.WindowId == "Window001").Phase2);
        }
        finally
        {
            // Runs whether or not an assertion failed, so the opened source does not outlive the
            // test.
            await manager.CloseDataSourceAsync(sourceId, true, true);
        }
    }
}
