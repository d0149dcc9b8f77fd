/*
 * Serves a system configuration by asking a live controller connection for it on each call. The
 * constructor looks the connection up once, through the IBoilerConnectionsManager registered in
 * SimpleIoc and keyed by the data source info's source ID, and takes its logger from that
 * connection. Dispose only drops the reference to the connection; it does not close or dispose the
 * connection itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Communication.Common.Api.Requests.System;
using Communication.Common.Data.Configuration;
using Communication.Connection;
using Communication.Manager;

using GalaSoft.MvvmLight.Ioc;

using Logging;

using log4net;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.SystemConfiguration.Source
{
    internal class LiveSystemConfigurationDataSource : ISystemConfigurationDataSource, ILiveDataSource, IDisposable
    {
        private bool _isDisposed;
        private IBoilerConnection? _connection;
        private readonly ILog _logger;

        public LiveSystemConfigurationDataSource(LiveDataSourceInfo dataSourceInfo)
        {
            DataSourceInfo = dataSourceInfo ?? throw new ArgumentNullException(nameof(dataSourceInfo));

            var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            _connection = connectionsManager.GetConnection(dataSourceInfo.SourceId);

            // An unknown ID aborts construction with KeyNotFoundException, so a constructed
            // instance always starts with a connection and a logger.
            if (_connection is null)
            {
                throw new KeyNotFoundException("Could not resolve connection for provided ID!");
            }

            _logger = _connection.ConnectionLogger;
        }

        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

        public LiveDataSourceInfo DataSourceInfo { get; }

        public async Task<ISystemConfiguration?> GetSystemConfigurationAsync(CancellationToken cancellationToken)
        {
            var request = new GetSystemConfigurationRequest(cancellationToken);
            // The cancellation token travels inside the request rather than as a separate
            // argument, and ConfigureAwait(false) lets the continuation run on any thread.
            var response = await _connection!.GetSystemConfigurationAsync(request).ConfigureAwait(false);

            // A failed response is logged with its status code and reported as null rather than
            // thrown, so callers must handle a null configuration.
            if (!response.WasSuccessful)
            {
                _logger.Error($"[{nameof(GetSystemConfigurationAsync)}] Failed to load configuration. Code={response.StatusCode}");
                return null;
            }

            return response.SystemConfiguration;
        }

        public void Dispose()
        {
            // Repeated calls are no-ops.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _connection = null;
        }
    }
}
