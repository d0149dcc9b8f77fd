using Visualization.App.Model.Common.DataSources.Info;

#nullable enable
namespace Visualization.App.Model.TrendSystem.Source;

/// <summary>
///     Event arguments that are received if the trend system computes that a new set of source values was made available.
///     For example, this happens if a new set of trend data with previously unknown trends was loaded.
/// </summary>
internal class AvailableValuesChangedEventArgs
{
    public AbstractDataSourceInfo SourceInfo { get; }

    /// <summary>
    /// Only a connection source counts here; every other source type gives false.
    /// </summary>
    public bool IsConnection => SourceInfo.SourceType == global::Common.DataSourceType.Connection;

    public AvailableValuesChangedEventArgs(AbstractDataSourceInfo sourceInfo)
    {
        SourceInfo = sourceInfo;
    }
}
