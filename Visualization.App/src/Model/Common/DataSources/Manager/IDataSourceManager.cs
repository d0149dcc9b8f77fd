using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication;
using Communication.Common.Client;
using Communication.Connection;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.DataSources.Manager;

/// <summary>
/// Disposal is asynchronous, so release instances with await using or DisposeAsync.
/// </summary>
internal interface IDataSourceManager : IAsyncDisposable
{
    /// <summary>
    /// On data source renamed.
    /// </summary>
    event EventHandler<DataSourceManagerEventArgs> OnDataSourceRenamed;

    /// <summary>
    /// Subscribes to events.
    /// NOTE: Not supported in derived models. Current implementation only forwards events such as
    /// On data source removed etc. from the model to listener.
    /// </summary>
    /// <param name="listener">The listener</param>
    void SubscribeToEvents(IDataSourceAsyncEventListener listener);
        
    /// <summary>
    /// Unsubscribe from events.
    /// NOTE: Not supported in derived models. Current implementation only forwards events such as
    /// On data source removed etc. from the model to listener.
    /// </summary>
    /// <param name="listener">The listener</param> 
    void UnsubscribeFromEvents(IDataSourceAsyncEventListener listener);

    /// <summary>
    /// closePreventFlags may combine several bits. For example, ActiveOpcUaSubscription |
    /// ActiveExport = 8 | 16 = 24.
    /// </summary>
    bool CheckIsInActiveUse(string sourceId, out CloseResultCodeFlags closePreventFlags);

    /// <summary>
    /// Opens a new live source connection.
    /// </summary>
    /// <param name="connectArguments">The connect arguments</param>
    /// <param name="languageFileHandler">The language file handler</param>
    /// <param name="registerConnectionNameMappingFunction">Function to register the new connection name mapping in shared directory.
    /// Returns a bool indiciating if the mapping valid</param>
    /// <param name="progressEventHandler">An optional event handler to listen to progress events when connecting to a device</param>
    /// <param name="cancellationToken">An optional cancellation token used to abort the connection in progress</param>
    /// <returns>The connect result</returns>
    Task<ConnectResult> OpenConnectionAsync(ConnectArguments connectArguments,
                                ILanguageFileHandler languageFileHandler, 
                                Func<IBoilerConnection, bool> registerConnectionNameMappingFunction,
                                EventHandler<ConnectProgressEventArgs>? progressEventHandler = null,
                                CancellationToken cancellationToken = default);
    /// <summary>
    /// Imports a new .NxG data source from the given path.
    /// </summary>
    /// <param name="path">Path of the file or directory to import</param>
    /// <param name="isDirectory"><c>true</c> if the import path is a directory, <c>false</c> if it is a file</param>
    /// <param name="progressEventHandler">An optional event handler to listen to progress events when importing files</param>
    /// <param name="cancellationToken">An optional cancellation token used to abort the file import in progress</param>
    /// <returns>The import result</returns>
    Task<ImportResult> ImportDataSourceAsync(string path, 
                                             bool isDirectory,
                                             EventHandler<ProgressChangedEventArgs>? progressEventHandler = null,
                                             CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes a live connection or imported (*.nxg) file.
    /// </summary>
    /// <param name="sourceId">The id of the data source to close</param>
    /// <param name="doForce"> Flag indicating whether to force the data source to close</param>
    /// <param name="waitUntilClosed">Flag indicating whether the calling task should wait until the data source is closed</param>
    /// <returns>The close result</returns>
    Task<CloseResult> CloseDataSourceAsync(string sourceId, bool doForce = false, bool waitUntilClosed = false);

    /// <summary>
    /// Returns all active imported data source infos.
    /// </summary>
    /// <returns>All active imported data source infos</returns>
    IReadOnlyCollection<ImportedDataSourceInfo> GetImportedDataSourceInfos();

    /// <summary>
    /// Returns all active live connection source infos.
    /// </summary>
    /// <returns>All active live connection source infos</returns>
    IReadOnlyCollection<LiveDataSourceInfo> GetLiveDataSourceInfos();

    /// <summary>
    /// Combined call for <see cref="GetImportedDataSourceInfos"/> and <see cref="GetLiveDataSourceInfos"/>.
    /// </summary>
    /// <returns>The combined list of imported data source and live connection infos</returns>
    IReadOnlyCollection<AbstractDataSourceInfo> GetCombinedDataSourceInfos();

    /// <summary>
    /// Get the name the user has defined for a data source.
    /// </summary>
    /// <param name="sourceInfo">The data source info to get the name for</param>
    /// <returns>The data source name</returns>
    DataSourceName GetSourceName(AbstractDataSourceInfo sourceInfo);
    /// <summary>
    /// Overload that looks the name up by source id instead of by the info object.
    /// </summary>
    DataSourceName GetSourceName(string sourceId);

    /// <summary>
    /// Sets the name of a data source to display to the user instead of the file name, serial number etc.
    /// </summary>
    /// <param name="sourceInfo">The data source info to set the user-defined name for</param>
    /// <param name="name">The name to set</param>
    /// <param name="isCustomName">Flag indicating whether the name is a custom name (i.e. not a default name)</param>
    void SetSourceName(AbstractDataSourceInfo sourceInfo, string name, bool isCustomName);
}
