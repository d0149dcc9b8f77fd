/*
 * Holds a fixed list of error entries taken from an imported file, tagged with the error-log
 * category. GetErrorLogEntriesAsync returns that same list as an already completed task. Nothing
 * raises OnNewErrorEntryReceived, which is why the compiler's unused-event warning is suppressed
 * around it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Diagnosis.Errors.Source;

internal class ImportedErrorEntriesDataSource : IErrorEntriesDataSource, Common.DataSources.IImportedDataSource
{
    private readonly IReadOnlyList<ErrorEntry> _entries;

    public ImportedErrorEntriesDataSource(ImportedDataSourceInfo dataSourceInfo, IReadOnlyList<ErrorEntry> entries)
    {
        // Only the source info is null-checked; the entry list is stored and returned as given.
        DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));
        _entries = entries;
        DataSourceCategory = ImportedDataSourceInfo.Category.ErrorLog;
    }
    
#pragma warning disable CS0067
    public event EventHandler<ErrorEntryEventArgs> OnNewErrorEntryReceived;
#pragma warning restore CS0067

    AbstractDataSourceInfo Common.DataSources.IDataSource.DataSourceInfo => DataSourceInfo;

    public ImportedDataSourceInfo.Category DataSourceCategory { get; }

    public Task<IReadOnlyList<ErrorEntry>> GetErrorLogEntriesAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(_entries);
    }

    public ImportedDataSourceInfo DataSourceInfo { get; }
}
