/*
 * Manages system configurations across sources. It fetches one configuration per source id, locks
 * connections, finds compatible connections, imports files into results, turns an import result
 * into a data source, exports with a file header and closes sources. Import and export both report
 * progress and accept cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.SystemConfiguration.IO;
using Visualization.App.Model.SystemConfiguration.Source;
using ControllerType = Common.BoilerControllerType;

namespace Visualization.App.Model.SystemConfiguration;

interface ISystemConfigurationModel : IAbstractMultiSourceModel {
    Task<ISystemConfiguration?> GetSystemConfigurationAsync(string sourceId, CancellationToken cancellationToken);

    /// <summary>
    /// LockConnection sets or clears a lock that IsLocked reads, both keyed by connection id.
    /// </summary>
    void LockConnection(string connectionId, bool doLock);

    bool IsLocked(string connectionId);

    /// <summary>
    /// ControllerType is an alias of Common.BoilerControllerType, not the ControllerTypeEnum of the
    /// Initializing namespace, and it may be null here.
    /// </summary>
    IEnumerable<IBoilerConnection> GetCompatibleConnection(ISystemConfiguration.ConfigurationType configType, ControllerType? controllerType);

    Task<MultiImportResults> ImportConfigurationAsync(string filePath, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken, bool isJustForTransfer = false);

    Task<ISystemConfigurationDataSource> InitializeImportedDataSourceAsync(SystemConfigurationImportResult importResult);

    Task<ExportResult> ExportConfigurationAsync(string filePath, ISystemConfiguration configuration, FileHeader fileHeader, EventHandler<ProgressChangedEventArgs> progressEventHandler, CancellationToken cancellationToken);

    bool CloseDataSource(string sourceId);
}
