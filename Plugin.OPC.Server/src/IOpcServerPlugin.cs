/*
 * Defines the contract of the OPC server plugin: events for connected client count changes and for
 * static configuration error state changes, a lookup for a connection's node path, and
 * asynchronous application of static node mappings per connection ID.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Communication.Connection;
using Communication.Plugin;
using Plugin.OPC.Server.Configuration;

namespace Plugin.OPC.Server
{
    public interface IOpcServerPlugin : IDataExchangePlugin
    {
        public const int STATIC_RESERVED_VALUES_PER_CONNECTION = 30;

        event EventHandler<ConnectedClientsChangedEventArgs> OnConnectedClientsChanged;

        event Action<bool> OnHasStaticConfigurationErrorsChanged;

        long ConnectedClients { get; }

        bool HasStaticNodeConfigurationError { get; }

        /// <summary>
        /// The path may be null even on success, since the out value is nullable.
        /// </summary>
        bool TryGetConnectionNodePath(IBoilerConnection connection, bool doAddStaticNodesPath, out string? path);

        Task<bool> ApplyMappingConfigurationAsync(string connectionId, StaticNodesConfiguration configuration);

        IReadOnlyList<string> GetStaticConfigurationErrorConnectionIds();
    }
}
