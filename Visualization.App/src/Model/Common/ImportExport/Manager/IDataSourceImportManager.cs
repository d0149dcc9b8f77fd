using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;

namespace Visualization.App.Model.Common.ImportExport.Manager;

/// <summary>
/// Imports files or directories as data sources and keeps the ones already opened, keyed by source
/// id.
/// </summary>
interface IDataSourceImportManager {
    /// <summary>
    /// Tries to import the specified path.
    /// </summary>
    /// <param name="path">The path</param>
    /// <param name="isDirectory">Flag whether the specified path leads to a directory or file</param>
    /// <param name="onPreInitializeDataSource">Action that will be invoked after the source id has been generated, but before the source gets initialized</param>
    /// <param name="progressEventHandler">Handler that will be notified about progress changes</param>
    /// <param name="cancellationToken"></param>
    /// <returns>An <see cref="ImportResult"/></returns>
    Task<ImportResult> ImportPathAsync(string path, bool isDirectory, Action<ImportedDataSourceInfo> onPreInitializeDataSource, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

    /// <summary>
    /// Keyed by source id; the same id is passed to CloseFileAsync.
    /// </summary>
    IReadOnlyDictionary<string, IImportedDataSource> AvailableDataSources { get; }

    /// <summary>
    /// doForce is passed through to the implementation, which decides what forcing a close means.
    /// </summary>
    Task<CloseResult> CloseFileAsync(string sourceId, bool doForce);
}
