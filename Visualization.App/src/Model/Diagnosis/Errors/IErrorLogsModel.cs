using Common.BoilerErrors;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Diagnosis.Errors.IO;
using Visualization.App.Model.Diagnosis.Errors.Source;

namespace Visualization.App.Model.Diagnosis.Errors;

/// <summary>
/// Unknown is the default for an unset value.
/// </summary>
public enum ErrorEntryState {
    Unknown,
    Present,
    Solved,
    Acknowledged,

    /// <summary>
    /// Wird nur für Excel-Export genutzt
    /// </summary>
    Deleted
}

interface IErrorLogsModel : IAbstractMultiSourceModel {
    event EventHandler<ErrorEntryEventArgs> OnErrorLogReceived;

    /// <summary>
    /// Parses the file into an import result, which is passed afterwards to
    /// InitializeImportedDataSourceAsync to create the source.
    /// </summary>
    Task<ErrorLogsImportResult> ImportErrorLogsAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

    Task<IErrorEntriesDataSource> InitializeImportedDataSourceAsync(ErrorLogsImportResult importResult);

    /// <summary>
    /// this is important for import
    /// </summary>
    /// <param name="sourceInfo"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<IReadOnlyList<ErrorEntry>> FetchErrorLogEntriesAsync(AbstractDataSourceInfo sourceInfo, CancellationToken cancellationToken);

    /// <summary>
    /// Exports the given error log entries to a CSV file.
    /// </summary>
    /// <param name="filePath">The specified target file path.</param>
    /// <param name="errorEntries">The error log entries that will be exported.</param>
    /// <param name="fileHeader"></param>
    /// <param name="mode"></param>
    /// <param name="progressEventHandler"></param>
    /// <returns></returns>
    Task<ExportResult> ExportErrorLogsAsync(string filePath, IReadOnlyList<ErrorEntry> errorEntries, FileHeader fileHeader, ChecksummingCsvExporter.ChecksumMode mode, EventHandler<ProgressChangedEventArgs> progressEventHandler);

    /// <summary>
    /// Returns whether a source with this id was closed.
    /// </summary>
    bool CloseDataSource(string sourceId);
}
