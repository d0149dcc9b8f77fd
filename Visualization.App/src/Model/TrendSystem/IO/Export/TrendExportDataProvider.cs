/*
 * Bundles what an export of one source needs: an id, a read-only trend DAO, the component list and
 * a value data service, all fixed at construction. Trend lines are collected from the components'
 * value trees on first request and then cached.
 */
using System;
using System.Collections.Generic;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Values.Service;
using Trend.Db.Dao;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.TrendSystem.IO.Export;

internal sealed class TrendExportDataProvider : ITrendExportDataProvider
{
    private readonly IReadOnlyTrendDao _dao;
    private readonly IReadOnlyList<Component> _components;
    private readonly IValueDataService _componentsDataService;

    private IReadOnlyList<ITrendLine>? _trendLines;

    public TrendExportDataProvider(
        string id,
        IReadOnlyTrendDao dao,
        IReadOnlyList<Component> components,
        IValueDataService componentsDataService)
    {
        // Id, DAO and components are required; the value data service is stored without a null
        // check.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        _dao = dao ?? throw new ArgumentNullException(nameof(dao));
        _components = components ?? throw new ArgumentNullException(nameof(components));
        _componentsDataService = componentsDataService;
    }

    public string Id { get; }

    public IReadOnlyList<Component> GetComponents()
    {
        return _components;
    }

    public IValueDataService GetValueDataService()
    {
        return _componentsDataService;
    }

    public IReadOnlyList<ITrendLine> GetTrendLines()
    {
        // Built on the first call and reused afterwards; later calls do not re-read the
        // components.
        return _trendLines ??= GetTrendLinesFromComponents(_components);
    }

    public IReadOnlyTrendDao GetRecordingDao()
    {
        return _dao;
    }

    private static IReadOnlyList<ITrendLine> GetTrendLinesFromComponents(IReadOnlyList<Component> components)
    {
        List<ITrendLine> result = [];
        var addedIds = new HashSet<string>();
        foreach (var component in components)
        {
            // Only descriptors that are trend-line pairs with a non-null trend line contribute.
            component.Values.Traverse(
                (descriptor, _) =>
                {
                    if (descriptor is not ValueDescriptorTrendLinePair pair || pair.Trendline == null)
                    {
                        return;
                    }

                    // Deduplicates on SourceId + "_" + ValueId, and the first line seen wins,
                    // keeping component and traversal order. Example: two components exposing
                    // source "A", value "7" both give key "A_7", so only the first line is kept.
                    if (addedIds.Contains(pair.Trendline.SourceId + "_" + pair.Trendline.ValueId))
                    {
                        return;
                    }

                    result.Add(pair.Trendline);
                    addedIds.Add(pair.Trendline.SourceId + "_" + pair.Trendline.ValueId);
                }
            );
        }

        return result;
    }
}
