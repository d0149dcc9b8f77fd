/*
 * Exports the error log of a live source to a checksummed file and imports it back. The test opens
 * a live source to a local controller, fetches its error log and exports it with an appended
 * checksum. It closes the source, then imports the file as a new source and compares the messages.
 * A copy with one message edited must then import as Invalid. Dispose stops the controller and
 * deletes the temporary directory.
 */
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Diagnosis.Errors;
using LegacyController;
using Xunit;

namespace Visualization.App.Tests;

/// <summary>
/// The error log of a live source exported to a checksummed file and imported back as a source.
/// </summary>
public class ErrorLogsTests : IDisposable
{
    private readonly LegacyControllerServer _controller = new();
    /// <summary>
    /// Per-instance directory, deleted recursively in Dispose.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("errorlog-tests").FullName;

    public void Dispose()
    {
        _controller.Dispose();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task ExportedErrorLog_ImportsBackWithAValidChecksum_AndATamperedCopyIsMarkedInvalid()
    {
        var manager = AppServices.Get<IDataSourceManager>();
        var model = AppServices.Get<IErrorLogsModel>();
        string path = Path.Combine(_directory, "errors.fpr");
        // Uses the same connect arguments as LiveSourceTests.
        var result = await manager.OpenConnectionAsync(LiveSourceTests.Arguments(_controller.Start()), AppServices.Get<ILanguageManager>(), null);
        Assert.True(result.WasSuccessful, result.ResultCode.ToString());
        // Declared outside the try block so the imported messages can be compared with it
        // afterwards.
        IReadOnlyList<ErrorEntry> entries;
        try
        {
            entries = await model.FetchErrorLogEntriesAsync(result.DataSourceInfo, CancellationToken.None);
            Assert.NotEmpty(entries);

            var export = await model.ExportErrorLogsAsync(path, entries, FileHeader.CreateEmpty(ImportedDataSourceInfo.Category.ErrorLog),
                ChecksummingCsvExporter.ChecksumMode.Append, null);
            Assert.True(export.WasSuccessful, export.ResultCode.ToString());
        }
        finally
        {
            // Closing in finally keeps a failed export from leaving a live source open in the
            // shared manager, where LiveSourceTests expects none to remain.
            await manager.CloseDataSourceAsync(result.DataSourceInfo.SourceId, true, true);
        }

        var import = await manager.ImportDataSourceAsync(path, false);
        Assert.True(import.WasSuccessful, import.ResultCode + " " + import.Exception);
        Assert.Equal(FileValidationResult.Valid, import.DataSourceInfo.FileHeader.FileValidationResult);
        // Messages must match in count and in order.
        Assert.Equal(entries.Select(x => x.Message), (await model.FetchErrorLogEntriesAsync(import.DataSourceInfo, CancellationToken.None)).Select(x => x.Message));
        await manager.CloseDataSourceAsync(import.DataSourceInfo.SourceId, true, true);

        string tampered = Path.Combine(_directory, "tampered.fpr");
        // Replace changes every occurrence of the first message, so the stored checksum no longer
        // matches the content.
        File.WriteAllText(tampered, File.ReadAllText(path).Replace(entries[0].Message, entries[0].Message + "!"));
        // Imported through the error logs model instead of the data source manager.
        var tamperedImport = await model.ImportErrorLogsAsync(tampered, null, CancellationToken.None);
        Assert.Equal(FileValidationResult.Invalid, tamperedImport.DataSourceInfo.FileHeader.FileValidationResult);
    }
}
