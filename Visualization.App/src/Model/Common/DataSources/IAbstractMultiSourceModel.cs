/*
 * A model over several data sources, exposing a read-only list of available source infos and
 * raising events when a source is added or removed.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.Common.DataSources;

internal interface IAbstractMultiSourceModel
{
    event EventHandler<DataSourceAddedEventArgs>? OnDataSourceAdded;
    event EventHandler<DataSourceRemoveEventArgs>? OnDataSourceRemove;

    IReadOnlyList<AbstractDataSourceInfo> AvailableSources { get; }
}
