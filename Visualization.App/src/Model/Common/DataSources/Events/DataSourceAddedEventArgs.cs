/*
 * Carries the added source to the listeners; the constructor rejects null, so SourceInfo is always
 * set.
 */
using Common;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources.Events;

/// <summary>
/// A data source was added (opened or imported).
/// </summary>
internal class DataSourceAddedEventArgs : EventArgs
{
    public DataSourceAddedEventArgs(AbstractDataSourceInfo sourceInfo)
    {
        SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
    }

    public AbstractDataSourceInfo SourceInfo { get; }

    /// <summary>
    /// False for every other source type, such as imported files.
    /// </summary>
    public bool IsConnection => SourceInfo.SourceType == DataSourceType.Live;
}
