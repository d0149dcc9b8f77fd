/*
 * Controls the OPC UA server plugin: initialization with an error handler, async shutdown, server
 * URL building, and applying, saving and loading per-connection settings. Running state, connected
 * client count and static node configuration errors are exposed as properties, each with a
 * matching change event.
 */
using ZENROVEX.MVVM.Command;
using Communication.Connection;
using Plugin.OPC.Server;
using Plugin.OPC.Server.Configuration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;

namespace Visualization.App.Model.Plugins.OpcServer;

interface IOpcUaPluginManager {
    /// <summary>
    /// URL suffix constant, read as IOpcUaPluginManager.SERVER_URL_SUFFIX.
    /// </summary>
    public const string SERVER_URL_SUFFIX = "visu";

    bool IsRunning { get; }
    long ConnectedClients { get; }
    bool HasStaticNodeConfigurationError { get; }

    event Action<bool> OnIsRunningChanged;
    event EventHandler<ConnectedClientsChangedEventArgs> OnConnectedClientsChanged;
    event Action<bool> OnHasStaticConfigurationErrorsChanged;

    void Initialize(IErrorHandler errorHandler);
    Task ShutdownAsync();
    /// <summary>
    /// settings defaults to null, so calling GetServerUrl() with no argument resolves to this
    /// overload.
    /// </summary>
    string GetServerUrl(OpcServerAddressSettings? settings = null);
    string GetServerUrl(IBoilerConnection connection, bool doIncludeStaticValuesPath = false);
    Task<bool> ApplyServerSettingsAsync(IBoilerConnection connection, ExtendedOpcServerSettings settings);
    Task<ExportResult> SaveServerSettingsAsync(IBoilerConnection connection, ExtendedOpcServerSettings settings);
    Task<ExtendedOpcServerSettings?> LoadSavedServerSettingsAsync(IBoilerConnection connection);
    IReadOnlyList<string> GetStaticConfigurationErrorConnectionIds();
}
