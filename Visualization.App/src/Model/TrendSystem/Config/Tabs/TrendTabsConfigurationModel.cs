/*
 * Keeps the tabs of one trend view and each tab's per-line settings in a single owned dao, backed
 * either by a file in the connection's cache directory or by a temporary writable file for an
 * imported source. Every dao call runs under _daoLock, and every public change raises its event
 * only after the lock is released. Reads go through EnsureAnyTab, so a fresh file gains a default
 * tab on first use. New tabs are built by AddTab: the next ID is the highest stored ID plus one,
 * and cloned lines are reset to database ID 0 and optionally moved to one source. Template files
 * are XML written without source IDs and read with source IDs ignored, so a template fits any
 * source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common.Util;
using Communication.Common.Caching;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.TrendSystem.Config.Dao;
using Visualization.App.Model.TrendSystem.Config.Events;
using Visualization.App.Model.TrendSystem.Config.Util;

namespace Visualization.App.Model.TrendSystem.Config.Tabs
{
    /// <summary>
    /// The tabs of one trend view and the line settings per tab, kept in a LiteDB file: per
    /// connection and view index in the connection's cache directory ("Trend/Trend_N.tcfg"), or
    /// in a temporary file for an imported source.
    /// </summary>
    internal sealed class TrendTabsConfigurationModel : IDisposable
    {
        /// <summary>
        /// Subdirectory of the connection's cache directory that OpenConnectionDao creates and
        /// places the tab file in.
        /// </summary>
        private const string CONFIGURATION_DIRECTORY = "Trend";

        /// <summary>
        /// Owned by this model and disposed in Dispose; every access goes through _daoLock.
        /// </summary>
        private readonly ITrendTabsConfigurationDao _dao;
        /// <summary>
        /// Supplies the trend lines of a source, either all of them or only the visible ones; a
        /// null result is treated as no lines wherever it is used.
        /// </summary>
        private readonly IGetAvailableValuesProxy _availableValuesProxy;
        /// <summary>
        /// Monitor locks are reentrant, so AddTab and EnsureAnyTab can lock again when their caller
        /// already holds this lock.
        /// </summary>
        private readonly object _daoLock = new object();

        /// <summary>
        /// The model of a live connection; its settings persist between sessions.
        /// </summary>
        public TrendTabsConfigurationModel(
            string primarySourceId,
            CacheKey cacheKey,
            int configIndex,
            IGetAvailableValuesProxy availableValuesProxy,
            HorizontalRangeConfig horizontalRangeConfig)
            : this(primarySourceId, availableValuesProxy, horizontalRangeConfig, OpenConnectionDao(cacheKey, configIndex))
        {
        }

        private TrendTabsConfigurationModel(
            string primarySourceId,
            IGetAvailableValuesProxy availableValuesProxy,
            HorizontalRangeConfig horizontalRangeConfig,
            ITrendTabsConfigurationDao dao)
        {
            PrimarySourceId = primarySourceId ?? throw new ArgumentNullException(nameof(primarySourceId));
            _availableValuesProxy = availableValuesProxy ?? throw new ArgumentNullException(nameof(availableValuesProxy));
            HorizontalRangeConfig = horizontalRangeConfig ?? throw new ArgumentNullException(nameof(horizontalRangeConfig));
            _dao = dao;
            // Stamps the primary source as used now; the dao stores this per source ID as an
            // AccessInfo.
            _dao.UpsertAccessInfos(new[] { primarySourceId }, DateTime.Now);
        }

        /// <summary>The constant ID of the source the view is opened for.</summary>
        public string PrimarySourceId { get; }

        /// <summary>The visible time range of the view.</summary>
        public HorizontalRangeConfig HorizontalRangeConfig { get; }

        /// <summary>The tab shown at the moment, if any.</summary>
        public int? SelectedTabId { get; set; }

        /// <summary>
        /// The model of an imported source, in a temporary file that is deleted on dispose. Its first
        /// tab takes the configuration embedded in the import, if any, named after the file.
        /// </summary>
        public static TrendTabsConfigurationModel CreateConfigurationModelForImportedSource(
            string constantSourceId,
            string displayName,
            TrendTabConfiguration embeddedConfiguration,
            IGetAvailableValuesProxy availableValuesProxy,
            HorizontalRangeConfig horizontalRangeConfig)
        {
            // The file is temporary and writable so tabs can be added to it, although nothing
            // persists between sessions.
            var dao = new TrendTabsConfigurationDao(new LiteDbConnectionString { IsTemporary = true, IsReadOnly = false });
            // If the constructor or AddTab throws, the dao is disposed and the exception rethrown,
            // so the caller never gets a half-built model.
            try
            {
                var model = new TrendTabsConfigurationModel(constantSourceId, availableValuesProxy, horizontalRangeConfig, dao);
                if (embeddedConfiguration != null)
                {
                    // An embedded configuration with an empty or whitespace TabName takes the
                    // import's display name instead.
                    var tabName = string.IsNullOrWhiteSpace(embeddedConfiguration.TabName) ? displayName : embeddedConfiguration.TabName;
                    // Passing constantSourceId moves every embedded line onto the imported source,
                    // whatever source ID it carried.
                    model.AddTab(embeddedConfiguration, tabName, constantSourceId);
                }

                return model;
            }
            catch
            {
                dao.Dispose();
                throw;
            }
        }

        public IEnumerable<TrendTabInfo> GetTabInfos()
        {
            lock (_daoLock)
            {
                // On a file without tabs this writes the default tab first, so the list is never
                // empty; ToList runs inside the lock so the dao is not enumerated after release.
                EnsureAnyTab();
                return _dao.GetTabInfos().ToList();
            }
        }

        /// <summary>The tab, or null if there is none with this ID.</summary>
        public TrendTabInfo GetTabInfo(int tabId)
        {
            lock (_daoLock)
            {
                return _dao.GetTabInfo(tabId);
            }
        }

        /// <summary>
        /// The line settings of a tab for the given sources; with userVisibleOnly only those of lines
        /// the current user may see.
        /// </summary>
        public IEnumerable<TrendLineConfiguration> GetLineConfigurations(int tabId, IEnumerable<string> sourceIds, bool userVisibleOnly = false)
        {
            // Materialized once, because it is enumerated both for the dao query and for the
            // visibility dictionary.
            var sourceIdList = sourceIds.ToList();
            List<TrendLineConfiguration> configurations;
            lock (_daoLock)
            {
                // Only the dao read is locked; the visibility filter below calls the proxy outside
                // the lock.
                configurations = _dao.GetTrendLineConfigurations(tabId, sourceIdList).ToList();
            }

            if (!userVisibleOnly)
            {
                return configurations;
            }

            // Maps each source to the set of its visible value IDs; if the proxy returns null, the
            // set is empty and every line of that source is filtered out.
            var visibleIds = sourceIdList.ToDictionary(
                x => x,
                x => (_availableValuesProxy.GetTrendlinesForSource(x, TrendLineFilter.OnlyVisible) ?? Array.Empty<ITrendLine>())
                    .Select(line => line.ValueId)
                    .ToHashSet(StringComparer.Ordinal),
                StringComparer.Ordinal);
            // Example: with source A showing only v1, the stored lines (A,v1) and (A,v2) give just
            // (A,v1); a line whose source has no entry is dropped too.
            return configurations.Where(x => visibleIds.TryGetValue(x.SourceId, out var ids) && ids.Contains(x.ValueId)).ToList();
        }

        /// <summary>
        /// Adds default settings (colour, scaling of the value) for every line of the source that a
        /// tab has no settings for yet.
        /// </summary>
        public void UpdateConfigurationWithAvailableValues(string sourceId, IReadOnlyList<ITrendLine> trendLines)
        {
            // An empty source ID or a null list changes nothing, not even the source's access
            // info.
            if (string.IsNullOrEmpty(sourceId) || trendLines == null)
            {
                return;
            }

            lock (_daoLock)
            {
                // Ensures at least one tab exists, so the default settings have a tab to land in.
                EnsureAnyTab();
                foreach (var tab in _dao.GetTabInfos().ToList())
                {
                    // Values this tab already has settings for keep them untouched; only missing
                    // ones are added.
                    var configuredIds = _dao.GetTrendLineConfigurations(tab.TabId, sourceId)
                        .Select(x => x.ValueId)
                        .ToHashSet(StringComparer.Ordinal);
                    // Null lines are skipped; each new line takes the line's default settings and
                    // colour index.
                    var newConfigurations = trendLines
                        .Where(x => x != null && !configuredIds.Contains(x.ValueId))
                        .Select(x => new TrendLineConfiguration(x.ValueId, sourceId, x.DefaultTrendlineConfig, x.ColorIndex))
                        .ToList();
                    if (newConfigurations.Count > 0)
                    {
                        _dao.UpsertTrendLineConfigurations(tab.TabId, newConfigurations);
                    }
                }

                // Recording access makes this source one of GetKnownSourceIds, so later new tabs
                // include its lines.
                _dao.UpsertAccessInfos(new[] { sourceId }, DateTime.Now);
            }
        }

        /// <summary>
        /// All four events are raised on the calling thread after _daoLock has been released, so
        /// handlers may call back into this model.
        /// </summary>
        public event EventHandler<TrendTabCollectionChangedEventArgs>? OnTrendTabsCollectionChanged;

        public event EventHandler<TrendTabChangedEventArgs>? OnTrendTabChanged;

        public event EventHandler<TrendLineConfigurationChangedEventArgs>? OnTrendLineConfigurationChanged;

        public event EventHandler<TrendLineConfigurationRangeChangedEventArgs>? OnTrendLineConfigurationRangeChanged;

        /// <summary>
        /// Adds a tab with the default settings of every line of the sources this view has shown.
        /// </summary>
        public void AddNewTab(string tabName)
        {
            // Starts from the configuration's default tab settings; only the lines are filled in
            // below.
            var configuration = new TrendTabConfiguration();
            // Uses TrendLineFilter.None, so the new tab holds settings for every line of a known
            // source, not just the visible ones.
            foreach (var sourceId in GetKnownSourceIds())
            {
                configuration.LineConfigurations.AddRange(
                    (_availableValuesProxy.GetTrendlinesForSource(sourceId, TrendLineFilter.None) ?? Array.Empty<ITrendLine>())
                    .Where(x => x != null)
                    .Select(x => new TrendLineConfiguration(x.ValueId, sourceId, x.DefaultTrendlineConfig, x.ColorIndex)));
            }

            // A null source keeps each line on the source it was built for.
            var tabId = AddTab(configuration, tabName, null);
            RaiseTabAdded(tabId);
        }

        /// <summary>
        /// Adds a tab with the settings of a template file, its lines taken for the primary source.
        /// </summary>
        public async Task<(ImportResult Result, TrendTabInfo? TabInfo)> AddNewTabAsync(TrendConfigurationItem configurationItem)
        {
            try
            {
                // The file is read before any lock is taken; a missing or malformed file lands in
                // the catch and becomes a failed ImportResult.
                var configuration = await ReadTemplateAsync(configurationItem).ConfigureAwait(false);
                var tabName = string.IsNullOrWhiteSpace(configuration.TabName) ? configurationItem.Name : configuration.TabName;
                int tabId;
                lock (_daoLock)
                {
                    // The template's lines are moved onto the primary source.
                    tabId = AddTab(configuration, tabName, PrimarySourceId);
                    // AddTab does not record a template, so the new tab is read back and updated
                    // while the same lock is still held.
                    var info = _dao.GetTabInfo(tabId);
                    info.LastAppliedTrendConfigurationItem = configurationItem;
                    _dao.UpsertTabInfo(info);
                }

                // Lines the template does not name get their defaults.
                UpdateConfigurationWithAvailableValues(PrimarySourceId,
                    _availableValuesProxy.GetTrendlinesForSource(PrimarySourceId, TrendLineFilter.None));
                // The returned info is the one read back by RaiseTabAdded, so it includes the
                // recorded template.
                return (ImportResult.FromSuccessNoDataSource(), RaiseTabAdded(tabId));
            }
            catch (Exception ex)
            {
                return (ImportResult.FromException(ex), null);
            }
        }

        /// <summary>
        /// Applies the line settings and the axis range of a template file to a tab.
        /// </summary>
        public async Task<(ImportResult Result, TrendTabInfo? TabInfo)> ApplyFromXmlAsync(TrendConfigurationItem configurationItem, int tabId)
        {
            try
            {
                var configuration = await ReadTemplateAsync(configurationItem).ConfigureAwait(false);
                TrendTabInfo info;
                List<(TrendLineConfiguration?, TrendLineConfiguration)> changes;
                lock (_daoLock)
                {
                    // A missing tab throws, and the catch turns that into a failed ImportResult
                    // without raising events.
                    info = _dao.GetTabInfo(tabId) ?? throw new InvalidOperationException($"No trend tab with ID {tabId}.");
                    // Snapshot of the primary source's lines before the apply, keyed by value ID,
                    // used to find what the apply changed.
                    var before = _dao.GetTrendLineConfigurations(tabId, PrimarySourceId).ToDictionary(x => x.ValueId, StringComparer.Ordinal);
                    // fullApply copies every setting including the colour index onto the matching
                    // lines of the primary source.
                    _dao.ApplyTrendLineConfigurations(tabId, configuration.LineConfigurations, PrimarySourceId, fullApply: true);
                    // Keeps lines that are new or no longer equal; for a new line
                    // GetValueOrDefault yields null as the old value. Example: v1 changed and v2
                    // unchanged gives only (old v1, new v1).
                    changes = _dao.GetTrendLineConfigurations(tabId, PrimarySourceId)
                        .Where(x => !before.TryGetValue(x.ValueId, out var old) || !old.Equals(x))
                        .Select(x => (before.GetValueOrDefault(x.ValueId), x))
                        .ToList();

                    // The axis range is always overwritten by the template's values, even if they
                    // match.
                    info.YAxisLow = configuration.YAxisLow;
                    info.YAxisHigh = configuration.YAxisHigh;
                    info.LastAppliedTrendConfigurationItem = configurationItem;
                    _dao.UpsertTabInfo(info);
                }

                // doIgnoreYAxisRange is false because the template may have set a different
                // vertical range.
                OnTrendTabChanged?.Invoke(this, new TrendTabChangedEventArgs(PrimarySourceId, info, false));
                // The range event is raised only if a line actually changed; the tab event above
                // is raised either way.
                if (changes.Count > 0)
                {
                    OnTrendLineConfigurationRangeChanged?.Invoke(this, new TrendLineConfigurationRangeChangedEventArgs(PrimarySourceId, tabId, changes));
                }

                return (ImportResult.FromSuccessNoDataSource(), info);
            }
            catch (Exception ex)
            {
                return (ImportResult.FromException(ex), null);
            }
        }

        /// <summary>
        /// Writes a tab's settings with the lines of the given source as a template file (without
        /// source IDs), and remembers the file as the tab's template.
        /// </summary>
        public async Task<ExportResult> WriteConfigurationToXmlAsync(int tabId, string filePath, string sourceId)
        {
            try
            {
                TrendTabInfo info;
                XDocument document;
                lock (_daoLock)
                {
                    info = _dao.GetTabInfo(tabId) ?? throw new InvalidOperationException($"No trend tab with ID {tabId}.");
                    // Tab settings come from the stored info; only the given source's lines are
                    // exported.
                    var configuration = new TrendTabConfiguration(info)
                    {
                        LineConfigurations = _dao.GetTrendLineConfigurations(tabId, sourceId).ToList(),
                    };
                    // Source IDs are left out so ReadTemplateAsync, which ignores them, can apply
                    // the file to any source.
                    document = TrendConfigurationUtil.GetXDocument(configuration, info.TabName, withSourceIds: false);
                }

                // Written outside the lock; File.Create replaces an existing file. A write failure
                // returns before the tab records the template.
                await using (var stream = File.Create(filePath))
                {
                    await document.SaveAsync(stream, SaveOptions.None, default).ConfigureAwait(false);
                }

                lock (_daoLock)
                {
                    // Only after a successful write does the tab remember this file as its
                    // template.
                    info.LastAppliedTrendConfigurationItem = new TrendConfigurationItem(filePath);
                    _dao.UpsertTabInfo(info);
                }

                // true because exporting does not change the vertical range.
                OnTrendTabChanged?.Invoke(this, new TrendTabChangedEventArgs(PrimarySourceId, info, true));
                return ExportResult.FromSuccess();
            }
            catch (Exception ex)
            {
                return ExportResult.FromException(ex);
            }
        }

        /// <summary>
        /// Adds a copy of a tab, with all its line settings.
        /// </summary>
        public bool DuplicateTab(int tabId)
        {
            int newTabId;
            lock (_daoLock)
            {
                var info = _dao.GetTabInfo(tabId);
                if (info == null)
                {
                    return false;
                }

                // The overload without a source copies the lines of every source in the tab.
                var configuration = new TrendTabConfiguration(info)
                {
                    LineConfigurations = _dao.GetTrendLineConfigurations(tabId).ToList(),
                };
                // The copy keeps the original name and sources; AddTab resets the database IDs so
                // the copies are stored as new lines.
                newTabId = AddTab(configuration, info.TabName, null);
            }

            // Raised outside the lock, after the new tab is stored.
            RaiseTabAdded(newTabId);
            return true;
        }

        /// <summary>
        /// Removes a tab; the last tab of a view stays.
        /// </summary>
        public bool RemoveTab(int tabId)
        {
            TrendTabInfo info;
            lock (_daoLock)
            {
                info = _dao.GetTabInfo(tabId);
                // Refuses a missing tab or the last remaining one; DropTab runs only when both
                // checks pass, thanks to short-circuit evaluation.
                if (info == null || _dao.GetTabInfos().Count() < 2 || !_dao.DropTab(tabId))
                {
                    return false;
                }
            }

            // info was read before the drop, so the event still carries the removed tab's
            // settings.
            OnTrendTabsCollectionChanged?.Invoke(this, new TrendTabCollectionChangedEventArgs(PrimarySourceId, false, info));
            return true;
        }

        public bool RenameTab(int tabId, string tabName)
        {
            // Renaming leaves the axis range as it is, so the chart keeps its own range.
            return UpdateTabInfo(tabId, x => x.TabName = tabName, doIgnoreYAxisRange: true);
        }

        /// <summary>
        /// Stores the vertical axis range of a tab; nobody is told, the chart already shows it.
        /// </summary>
        public void SaveVerticalRange(int tabId, double min, double max)
        {
            lock (_daoLock)
            {
                // A missing tab or an unchanged range writes nothing, and in no case is an event
                // raised.
                var info = _dao.GetTabInfo(tabId);
                if (info == null || info.EqualsYAxis(min, max))
                {
                    return;
                }

                info.YAxisLow = min;
                info.YAxisHigh = max;
                _dao.UpsertTabInfo(info);
            }
        }

        public void EnableMultiSourceFlag(int tabId, bool isEnabled)
        {
            // Like RenameTab, this returns false without an event for a missing tab; the result is
            // discarded here.
            UpdateTabInfo(tabId, x => x.IsMultiSourceEnabled = isEnabled, doIgnoreYAxisRange: true);
        }

        public void SetIsMultiSourceModeSynchronizationEnabled(int tabId, bool isEnabled)
        {
            UpdateTabInfo(tabId, x => x.IsMultiSourceSynchronizationEnabled = isEnabled, doIgnoreYAxisRange: true);
        }

        /// <summary>
        /// Selects or deselects the given lines of a tab.
        /// </summary>
        public void UpdateIsSelectedRange(int tabId, IReadOnlyList<TrendLineConfiguration> configurations, bool isSelected)
        {
            // Only lines whose state differs are changed; each is cloned so the passed object
            // stays as the old value in the event. Example: three lines, one already selected,
            // selecting all gives two changes.
            var changes = configurations
                .Where(x => x.IsSelected != isSelected)
                .Select(x =>
                {
                    var changed = x.Clone();
                    changed.IsSelected = isSelected;
                    return ((TrendLineConfiguration?)x, changed);
                })
                .ToList();
            // If nothing differs, there is no write and no event.
            if (changes.Count == 0)
            {
                return;
            }

            lock (_daoLock)
            {
                _dao.UpsertTrendLineConfigurations(tabId, changes.Select(x => x.changed));
            }

            OnTrendLineConfigurationRangeChanged?.Invoke(this, new TrendLineConfigurationRangeChangedEventArgs(PrimarySourceId, tabId, changes));
        }

        /// <summary>
        /// Stores the user's change to one line of a tab.
        /// </summary>
        public void UpdateTrendLineConfiguration(int tabId, TrendLineConfiguration originalConfiguration, TrendLineConfiguration changedConfiguration)
        {
            lock (_daoLock)
            {
                // The change is written as given and the event is raised even if it equals the
                // original.
                _dao.UpsertTrendLineConfigurations(tabId, new[] { changedConfiguration });
            }

            // Note the constructor's order: the new configuration comes first and the original
            // second.
            OnTrendLineConfigurationChanged?.Invoke(this,
                new TrendLineConfigurationChangedEventArgs(PrimarySourceId, tabId, changedConfiguration, originalConfiguration));
        }

        public void Dispose()
        {
            lock (_daoLock)
            {
                // Locked so disposal cannot close the dao in the middle of another call; for an
                // imported source this is where the temporary file goes.
                _dao.Dispose();
            }
        }

        /// <summary>
        /// Stores a new tab holding the given settings, with the lines moved to the given source if
        /// one is given. Returns the new tab's ID.
        /// </summary>
        private int AddTab(TrendTabConfiguration configuration, string tabName, string sourceId)
        {
            // Callers such as AddNewTabAsync and DuplicateTab may already hold the lock; reentry
            // is allowed.
            lock (_daoLock)
            {
                var tabId = NextTabId();
                // No template is recorded here; AddNewTabAsync sets it afterwards.
                _dao.UpsertTabInfo(new TrendTabInfo
                {
                    TabId = tabId,
                    TabName = tabName,
                    IsMultiSourceEnabled = configuration.IsMultiSourceEnabled,
                    IsMultiSourceSynchronizationEnabled = configuration.IsMultiSourceSynchronizationEnabled,
                    YAxisHigh = configuration.YAxisHigh,
                    YAxisLow = configuration.YAxisLow,
                });
                // Clones keep the caller's objects unchanged; database ID 0 makes each clone a new
                // line of this tab rather than the stored row it came from.
                var lines = configuration.LineConfigurations.Select(x =>
                {
                    var line = x.Clone();
                    line.DatabaseId = 0;
                    // A null sourceId keeps each line's own source.
                    line.SourceId = sourceId ?? line.SourceId;
                    return line;
                });
                _dao.UpsertTrendLineConfigurations(tabId, lines);
                return tabId;
            }
        }

        /// <summary>
        /// A view always has at least one tab; a new file gets the default one.
        /// </summary>
        private void EnsureAnyTab()
        {
            // Callers hold _daoLock, so the check and the insert cannot interleave with another
            // thread's writes.
            if (_dao.GetTabInfos().Any())
            {
                return;
            }

            // On an empty file NextTabId yields 1, so the default tab gets ID 1.
            _dao.UpsertTabInfo(new TrendTabInfo { TabId = NextTabId(), TabName = TrendConfigurationUtil.GetDefaultTabName() });
        }

        /// <summary>
        /// Returns false without an event when the tab does not exist; otherwise the info is
        /// changed and stored under the lock, and the event is raised outside it.
        /// </summary>
        private bool UpdateTabInfo(int tabId, Action<TrendTabInfo> update, bool doIgnoreYAxisRange)
        {
            TrendTabInfo info;
            lock (_daoLock)
            {
                info = _dao.GetTabInfo(tabId);
                if (info == null)
                {
                    return false;
                }

                update(info);
                _dao.UpsertTabInfo(info);
            }

            OnTrendTabChanged?.Invoke(this, new TrendTabChangedEventArgs(PrimarySourceId, info, doIgnoreYAxisRange));
            return true;
        }

        /// <summary>
        /// Reads the stored tab under the lock and raises the added event outside it; returns the
        /// same info for callers that report it.
        /// </summary>
        private TrendTabInfo RaiseTabAdded(int tabId)
        {
            TrendTabInfo info;
            lock (_daoLock)
            {
                info = _dao.GetTabInfo(tabId);
            }

            OnTrendTabsCollectionChanged?.Invoke(this, new TrendTabCollectionChangedEventArgs(PrimarySourceId, true, info));
            return info;
        }

        /// <summary>
        /// The sources this view has shown: the primary one and those it keeps access infos for.
        /// </summary>
        private IReadOnlyList<string> GetKnownSourceIds()
        {
            lock (_daoLock)
            {
                // Access keys plus the primary source, with ordinal duplicates removed, so the
                // primary source appears once even if it also has an access info.
                return _dao.GetAccessInfos().Select(x => x.AccessKey).Append(PrimarySourceId).Distinct(StringComparer.Ordinal).ToList();
            }
        }

        private static async Task<TrendTabConfiguration> ReadTemplateAsync(TrendConfigurationItem configurationItem)
        {
            XDocument document;
            await using (var stream = File.OpenRead(configurationItem.Path))
            {
                document = await XDocument.LoadAsync(stream, LoadOptions.None, default).ConfigureAwait(false);
            }

            // Source IDs in the file are ignored and the parsed tab name, which is the out value,
            // is discarded; callers read TabName from the configuration.
            return TrendConfigurationUtil.FromXDocument(document, out _, ignoreSourceIds: true);
        }

        private int NextTabId()
        {
            // Example: tabs 1, 2 and 5 give 6; no tabs gives 0 + 1 = 1. Removing the highest tab
            // lets its ID be reused, so with tabs 1, 2 and 3, removing 3 makes the next ID 3.
            return _dao.GetTabInfos().Select(x => x.TabId).DefaultIfEmpty(0).Max() + 1;
        }

        private static ITrendTabsConfigurationDao OpenConnectionDao(CacheKey cacheKey, int configIndex)
        {
            var directory = Path.Combine(CacheDirectoryUtil.GetCacheDirectory(cacheKey), CONFIGURATION_DIRECTORY);
            // CreateDirectory does nothing if the directory already exists, so reopening a
            // connection is fine.
            Directory.CreateDirectory(directory);
            // Example: configIndex 2 gives Trend/Trend_2.tcfg; each view index of a connection has
            // its own file.
            var filePath = Path.Combine(directory, $"Trend_{configIndex}.tcfg");
            return new TrendTabsConfigurationDao(new LiteDbConnectionString(filePath, isReadOnly: false));
        }
    }
}
