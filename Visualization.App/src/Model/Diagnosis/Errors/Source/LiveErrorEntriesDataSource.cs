/*
 * Serves the error entries of one connected device. The constructor subscribes to the connection's
 * error-log event and Dispose removes that subscription, so a disposed source stops forwarding
 * pushes. GetErrorLogEntriesAsync requests the full list from the connection, and each pushed
 * entry is re-raised as ErrorEntryEventArgs marked as a log entry with this source's ID. Both
 * paths wrap raw entries together with the connection's cache key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Client;
using Communication.Connection;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.Exceptions;

namespace Visualization.App.Model.Diagnosis.Errors.Source;

internal class LiveErrorEntriesDataSource : IErrorEntriesDataSource, Common.DataSources.ILiveDataSource, IDisposable
{
    private readonly LiveDataSourceInfo _dataSourceInfo;
    private readonly IBoilerConnection _boilerConnection;

    public LiveErrorEntriesDataSource(LiveDataSourceInfo sourceInfo, IBoilerConnection connection)
    {
        _boilerConnection = connection ?? throw new ArgumentNullException(nameof(connection), "A live error entries data source needs a valid connection!");
        _dataSourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo), "Did not pass a data source info!");
        _boilerConnection.OnErrorLogReceived += ConnectionOnErrorLogReceived;
    }

    public event EventHandler<ErrorEntryEventArgs> OnNewErrorEntryReceived;

    public async Task<IReadOnlyList<ErrorEntry>> GetErrorLogEntriesAsync(CancellationToken cancellationToken)
    {
        var request = new GetErrorLogsRequest(cancellationToken);
        var response = await _boilerConnection.GetErrorLogsAsync(request).ConfigureAwait(false);
        if (response.WasSuccessful)
        {
            var cacheKey = _boilerConnection.CacheKey;
            return response.ErrorLogs.Select(x => new ErrorEntry(x, cacheKey)).ToList();
        }

        // A failed response is reported as cancellation when the response says so or the token was
        // cancelled; otherwise it becomes a GenericResponseException carrying the status code.
        if (response.StatusCode == ResponseState.StatusCode.Cancelled || cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException("Canceled fetching error log entries.", cancellationToken);
        }

        throw new GenericResponseException(response.StatusCode);
    }

    public AbstractDataSourceInfo DataSourceInfo => _dataSourceInfo;

    /// <summary>
    /// The explicit implementation returns the same info, typed as LiveDataSourceInfo.
    /// </summary>
    LiveDataSourceInfo Common.DataSources.ILiveDataSource.DataSourceInfo => _dataSourceInfo;

    public void Dispose()
    {
        if (_boilerConnection != null)
        {
            _boilerConnection.OnErrorLogReceived -= ConnectionOnErrorLogReceived;
        }
    }

    private void ConnectionOnErrorLogReceived(object sender, NewErrorLogEventArgs e)
    {
        // Pushes with a null entry, or arriving while no one subscribes, are dropped without
        // building an entry; the connection is passed on as sender.
        if (e?.Entry != default && OnNewErrorEntryReceived != null)
        {
            var ele = new ErrorEntry(e.Entry, e.CacheKey);
            OnNewErrorEntryReceived?.Invoke(sender, new ErrorEntryEventArgs(ele, true, DataSourceInfo.SourceId));
        }
    }
}
