using Common;
using Communication.Common.Caching;
using Communication.Connection;
using log4net;

namespace Visualization.App.Model.Common.DataSources.Info;

/// <summary>
/// A live boiler connection as a data source; its source id is the connection id.
/// </summary>
internal class LiveDataSourceInfo : AbstractDataSourceInfo
{
    private readonly IBoilerConnection _connection;

    public LiveDataSourceInfo(IBoilerConnection connection)
        : base((connection ?? throw new ArgumentNullException(nameof(connection))).ConnectionId, DataSourceType.Live)
    {
        _connection = connection;
        CacheKey = connection.CacheKey;
    }

    public CacheKey CacheKey { get; }

    public override ILog GetLogger()
    {
        return _connection.ConnectionLogger ?? Logging.Logger.Default();
    }
}
