/*
 * Drives one trend statistic tab. It turns the per-source component lists passed to
 * UpdateAvailableValuesAsync into component collection view models, a flat list of trend line view
 * models, and a live-filtered view of the lines that are selected and enabled. The lifecycle calls
 * gate the work: resume creates the tab if needed, rebuilds when dirty, reattaches handlers and
 * the multi-source subject, then requests statistics. Suspend saves view state, detaches, and arms
 * a one-shot timer that clears everything after 20 hidden minutes. Configuration model events keep
 * line configurations and selection in step, but only for this tab and the current primary source.
 * One lock guards the line list, the component collections and the root items, and WPF shares that
 * lock; a second lock guards the available values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Common.Rx;
using Common.Util;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.TrendSystem.Config.Events;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Config;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Data;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Statistics;
using Visualization.App.Model.TrendSystem;
using Visualization.App.ViewModel.Dialog.TrendSystem;
using Visualization.App.ViewModel.Helper;
using Visualization.App.ViewModel.SubContent.Components.Factory;
using Visualization.App.ViewModel.SubContent.Components.Values;
using Visualization.App.ViewModel.SubContent.Components.ViewState;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.TrendSystem.Components;
using Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.TrendSystem;

/// <summary>
/// ViewModel for a single trend statistic tab.
/// </summary>
internal sealed class TrendStatisticTabViewModel : BaseViewModel, IDisposable, IExtendedLifecycleViewModel
{
    #region Constants

    /// <summary>
    /// Delay before a suspended tab drops its view models: 60 * 20 = 1200 seconds, that is 20
    /// minutes. EnableCleanupTimer uses it once per suspend.
    /// </summary>
    private const int CLEANUP_IN_SUSPEND_AFTER_SECONDS = 60 * 20;

    #endregion Constants

    #region Properties

    /// <summary>
    /// Bound by the view and replaced as a whole on rebuild. Accessed under
    /// _trendLineViewModelsLock, which SetupUiCollections also registers for WPF cross-thread
    /// collection synchronization.
    /// </summary>
    public RangedObservableCollection<ComponentsCollectionViewModel> ComponentsCollections { get; } = new();
    /// <summary>
    /// Rebuilt from the root items in _trendComponents by RebuildFlatSelectedTrendlineLists. It is
    /// the source of the live-filtered SelectedAndEnabledTrendLinesView.
    /// </summary>
    public SelectedTrendItemsList SelectedTrendlines { get; } = new();

    #endregion Properties

    #region Fields

    private readonly ITrendModel _trendModel;
    private readonly TrendTabsConfigurationModel _configurationModel;
    private readonly ITrendDataLoaderService _dataLoaderService;

    private readonly TrendTabInfo _configuration;

    /// <summary>
    /// Flat list of every trend line view model across all collections, so statistics and tracker
    /// updates can run over it without walking trees. Read and written under
    /// _trendLineViewModelsLock.
    /// </summary>
    private readonly List<ComponentTrendLineViewModel> _trendLineViewModels = new();
    /// <summary>
    /// Kept in step with ComponentsCollections: it is refilled on rebuild and pruned when
    /// multi-source mode is switched off.
    /// </summary>
    private readonly List<TrendComponentRootItemViewModel> _trendComponents = new(); // List containing only the parent nodes (one per component)

    /// <summary>
    /// Guards _trendLineViewModels, _trendComponents, ComponentsCollections and SelectedTrendlines.
    /// WPF also takes this lock when it reads the two bound collections, because SetupUiCollections
    /// registers it for them.
    /// </summary>
    private readonly object _trendLineViewModelsLock = new();
    /// <summary>
    /// Guards _availableValuesPerSource and the dirty flag that UpdateAvailableValuesAsync sets
    /// together with it.
    /// </summary>
    private readonly object _availableValuesPerSourceLock = new();

    private CollectionViewSource? _selectedEnabledTrendLinesViewSource;
    /// <summary>
    /// Null until UpdateAvailableValuesAsync first runs, and never null after that, because a null
    /// argument becomes an empty dictionary. Keys are treated as constant source IDs.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<Component>>? _availableValuesPerSource = null;

    // Using Subjects here to combine multiple reactive data sources from the UI (+UI triggered data sources):
    // - Trigger multi-source mode change.
    private Subject<MultiModeData>? _toggleMultiSourceEnabledSubject = null;
    /// <summary>
    /// Subscription that feeds OnMultiSourceEnabledChanged. It is created on resume and disposed on
    /// suspend and dispose, and the property setters push into the subject only while it exists.
    /// </summary>
    private IDisposable? _toggleMultiSourceSubscription = null;

    /// <summary>
    /// True from the start of a resume until the next suspend. It stops repeated resume or suspend
    /// calls and decides whether UpdateAvailableValuesAsync rebuilds or only clears.
    /// </summary>
    private bool _isResuming;
    private bool _isDisposed;
    /// <summary>
    /// Set by OnCreateAsync and cleared by OnDestroyAsync, so a resume with no prior create runs
    /// OnCreateAsync itself.
    /// </summary>
    private bool _isCreated;
    /// <summary>
    /// Cleared only after a resume has rebuilt; set again by new available values or by the cleanup
    /// timer.
    /// </summary>
    private bool _isDirty = true; // keep track of whether changes in tab selection / resume were triggered while suspended (do not check in OnCreateAsync, because the first resume can happen without preceding create if this is the first tab)

    /// <summary>
    /// Receives highlight requests forwarded from the line view models. It is nulled on dispose, so
    /// late requests do nothing.
    /// </summary>
    private ITrendLineHighlighter? _lineHighlighter = null;

    /// <summary>
    /// One-shot timer armed on suspend and stopped on resume and destroy.
    /// </summary>
    private Timer? _cleanupTimer;

    private readonly ViewState.Data.Bundle _viewStateBundle; // Only used for save+restore of ComponentsCollectionViewModels, so use a dedicated bundle and not just an implicit prefix in a global bundle

    #endregion Fields

    #region Constructors

    /// <summary>
    /// Resolves the dialog controller and trend model from the IoC container. The configuration
    /// model and data loader are required, and the tab's configuration must already exist in the
    /// model, otherwise construction throws.
    /// </summary>
    public TrendStatisticTabViewModel(
        TrendTabArguments arguments,
        INavigationController navigationController,
        IBusyController busyController
    ) : base(
        SimpleIoc.Default.GetInstance<IDialogController>(),
        navigationController,
        busyController)
    {
        _trendModel = SimpleIoc.Default.GetInstance<ITrendModel>();

        TabId = arguments.TabId;
        _lineHighlighter = arguments.Highlighter;
        _configurationModel = arguments.ConfigurationModel ?? throw new ArgumentNullException(nameof(arguments), "Configuration model was null.");
        _dataLoaderService = arguments.TrendDataLoaderService ?? throw new ArgumentNullException(nameof(arguments), "Data loader service was null.");
        _viewStateBundle = arguments.ViewStateBundle;
        // Written through the backing field, so no change notification and no subject push happen
        // during construction.
        _backingFieldIsMultiSourceAvailable = arguments.IsMultiSourceModeAvailable;

        // TabId must be assigned before this lookup, since it is the key.
        _configuration = _configurationModel.GetTabInfo(TabId) ?? throw new KeyNotFoundException("The configuration for this tab was not found!");
    }

    #endregion Constructors

    #region IExtendedLifecycleViewModel Implementation

    /// <summary>
    /// Order matters. The cleanup timer is stopped first so it cannot clear lines during the
    /// resume; then the tab is created if needed and rebuilt only when dirty. Collections and lines
    /// are resumed next, and the multi-source subject is wired last, because its initial push may
    /// start another rebuild or prune sources.
    /// </summary>
    public override async Task OnResumeAsync()
    {
        // A second resume while already resumed is ignored.
        if (_isResuming)
        {
            return;
        }

        DisableCleanupTimer();

        if (!_isCreated)
        {
            // The first resume may arrive without a preceding create; creating here builds the UI
            // collections and subscribes to configuration events.
            await OnCreateAsync().ConfigureAwait(false);
        }

        // Set before the rebuild, so an UpdateAvailableValuesAsync call arriving from now on
        // rebuilds instead of only clearing.
        _isResuming = true;
        LogOnResume();

        if (_isDirty)
        {
            // No view state is saved here. Suspend already wrote it to the bundle, and the rebuild
            // restores it into the new collections.
            await RebuildComponentViewModelsAsync(false, CancellationToken.None).ConfigureAwait(false);
            _isDirty = false;
        }

        // Reapplies the current visibility evaluator and the last filter term to each collection.
        await ResumeComponentCollectionViewModelsAsync().ConfigureAwait(false);
        ResumeTrendLineViewModels();
        // Creates a fresh subject and pushes the current multi-source state, which makes
        // OnMultiSourceEnabledChanged run on the event loop scheduler.
        SetupReactiveSubjects();

        // Refresh the statistics so the user immediately sees correct values:
        // Although the info should be available for trendlines already loaded,
        // this will sync them again and load any missing trendline's statistics.
        // The request will check whether the statistics are actually outdated in case no other visible tab has forced its reload.
        _dataLoaderService.RequestStatistics();
    }

    /// <summary>
    /// Mirror of resume, acting only when resumed. It saves view state under the line lock,
    /// detaches the subject and highlight handlers, suspends the collections, and then arms the
    /// cleanup timer.
    /// </summary>
    public override async Task OnSuspendAsync()
    {
        if (!_isResuming)
        {
            return;
        }

        _isResuming = false;
        LogOnSuspend();

        lock (_trendLineViewModelsLock)
        {
            // Ensure all components have saved their view state, so we can pass it over for re-creation on the next resume:
            ComponentViewStateUtil.SaveViewStates(ComponentsCollections, _viewStateBundle, GetTabViewStatePrefix());
        }

        // Disposed first, so no multi-source change can start a rebuild while the tab is going
        // hidden.
        DisposeReactiveSubjects();
        SuspendTrendLineViewModels();
        await SuspendComponentCollectionViewModelsAsync();

        // If the tab stays hidden for the full delay, its lines are cleared and the next resume
        // rebuilds from scratch.
        EnableCleanupTimer();
    }

    /// <summary>
    /// Builds the UI collections on the UI thread and copies the name and last applied
    /// configuration from the tab info. The event subscriptions made here are undone in
    /// OnDestroyAsync.
    /// </summary>
    public Task OnCreateAsync()
    {
        _isCreated = true;
        SetupUiCollections();
        TabName = _configuration.TabName;
        LastAppliedTrendConfig = _configuration.LastAppliedTrendConfigurationItem;

        // The handlers ignore events for other tabs or for a different primary source.
        _configurationModel.OnTrendTabChanged += OnTrendTabChanged;
        _configurationModel.OnTrendLineConfigurationChanged += OnTrendLineConfigurationChanged;
        _configurationModel.OnTrendLineConfigurationRangeChanged += OnTrendLineConfigurationRangeChanged;

        return Task.CompletedTask;
    }

    public async Task OnDestroyAsync()
    {
        _isCreated = false;

        // Stopped first, so the timer cannot clear lines while the teardown below runs.
        DisableCleanupTimer();

        // Cleanup on-close:
        // 1) Clear the cached Tabs created in the system.
        // 2) Clear the managed ViewModels.
        // 3) Execute disposal in the ViewModels to cleanup resources and disconnect events.
        // 4) No need to fire the OnSuspendAsync event either because the app is closed after this.
        _configurationModel.OnTrendTabChanged -= OnTrendTabChanged;
        _configurationModel.OnTrendLineConfigurationChanged -= OnTrendLineConfigurationChanged;
        _configurationModel.OnTrendLineConfigurationRangeChanged -= OnTrendLineConfigurationRangeChanged;
        // Empties all lists under the line lock. The old collections are suspended afterwards on a
        // background task that is not awaited.
        ClearTrendlines();

        // The filter handler was attached on the UI thread, so it is detached there too, at Send
        // priority.
        await ExecuteOnUiThreadAsync(() =>
        {
            if (_selectedEnabledTrendLinesViewSource != null)
            {
                _selectedEnabledTrendLinesViewSource.Filter -= FilterSelectedAndEnabledTrendLines;
            }
        }, DispatcherPriority.Send)
        .ConfigureAwait(false);

        // Dispose only drops the highlighter and the subject; repeated calls are ignored through
        // _isDisposed.
        Dispose();
    }

    #endregion IExtendedLifecycleViewModel Implementation

    #region IDisposable Implementation

    /// <summary>
    /// Idempotent. The lists and the configuration event subscriptions are left to OnDestroyAsync.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;

        _isDisposed = true;
        _lineHighlighter = null;

        DisposeReactiveSubjects();
    }

    #endregion IDisposable Implementation

    #region Public Members

    /// <summary>
    /// Null until SetupUiCollections has run on the UI thread.
    /// </summary>
    public ICollectionView? SelectedAndEnabledTrendLinesView => _selectedEnabledTrendLinesViewSource?.View;

    /// <summary>
    /// Key used for every configuration model query and update this tab makes.
    /// </summary>
    public int TabId { get; }

    private string _backingFieldTabName = string.Empty;
    public string TabName
    {
        get => _backingFieldTabName;
        private set => SetBackingField(ref _backingFieldTabName, value);
    }

    private TrendConfigurationItem? _lastAppliedTrendConfig;
    public TrendConfigurationItem? LastAppliedTrendConfig
    {
        get => _lastAppliedTrendConfig;
        private set => SetBackingField(ref _lastAppliedTrendConfig, value);
    }

    /// <summary>
    /// Three-state value for select-all. It is true when every line matching the filter is
    /// selected, false when none is or no line matches, and null when only some are.
    /// </summary>
    private bool? _areAllTrendLinesSelected;
    public bool? AreAllTrendLinesSelected
    {
        get => _areAllTrendLinesSelected;
        private set => SetBackingField(ref _areAllTrendLinesSelected, value);
    }

    /// <summary>
    /// Initialized from the arguments. The setter pushes the new availability together with the
    /// current enabled flag into the subject.
    /// </summary>
    private bool _backingFieldIsMultiSourceAvailable;
    public bool IsMultiSourceAvailable
    {
        get => _backingFieldIsMultiSourceAvailable;
        set
        {
            // Pushes only when the value actually changed.
            if (SetBackingField(ref _backingFieldIsMultiSourceAvailable, value))
            {
                _toggleMultiSourceEnabledSubject?.OnNext(new MultiModeData(
                    value,
                    IsMultiSourceEnabled));
            }
        }
    }

    // This will only be true if the multi source mode is either set via user click or triggered in code when data sources are reloaded or changed.
    public bool IsMultiSourceEnabled
    {
        // Stored directly on the shared tab info, so there is no backing field and the setter
        // raises the change notification itself.
        get => _configuration.IsMultiSourceEnabled;
        set
        {
            if (_configuration.IsMultiSourceEnabled == value) return;

            _configuration.IsMultiSourceEnabled = value;
            RaisePropertyChanged();

            // DistinctUntilChanged in the subject pipeline drops this push unless its
            // IsAvailableAndEnabled differs from the last value that passed.
            _toggleMultiSourceEnabledSubject?.OnNext(new MultiModeData(
                IsMultiSourceAvailable,
                value));
        }
    }

    /// <summary>
    /// Set only by OnMultiSourceEnabledChanged from the subject's output, on the scheduler, so it
    /// follows the two input properties with a delay.
    /// </summary>
    private bool _backingFieldIsMultiSourceAvailableAndEnabled;
    public bool IsMultiSourceAvailableAndEnabled
    {
        get => _backingFieldIsMultiSourceAvailableAndEnabled;
        private set => SetBackingField(ref _backingFieldIsMultiSourceAvailableAndEnabled, value);
    }

    private bool _backingFieldIsRebuildingTrendlines;

    /// <summary>
    /// True while a rebuild or multi-source pruning runs. Both paths reset it in a finally block.
    /// </summary>
    public bool IsRebuildingTrendlines
    {
        get => _backingFieldIsRebuildingTrendlines;
        private set => SetBackingField(ref _backingFieldIsRebuildingTrendlines, value);
    }

    private bool _backingFieldDoShowComponentMenus;
    public bool DoShowComponentMenus
    {
        get => _backingFieldDoShowComponentMenus;
        set => SetBackingField(ref _backingFieldDoShowComponentMenus, value);
    }

    /// <see cref="TrendTabInfo.IsMultiSourceSynchronizationEnabled"/>
    public bool IsMultiSourceSynchronizationEnabled
    {
        // Written to the tab info and also stored through the configuration model for this tab.
        get => _configuration.IsMultiSourceSynchronizationEnabled;
        set
        {
            if (_configuration.IsMultiSourceSynchronizationEnabled == value) return;

            _configuration.IsMultiSourceSynchronizationEnabled = value;
            RaisePropertyChanged();

            _configurationModel.SetIsMultiSourceModeSynchronizationEnabled(TabId, value);
        }
    }

    private IAsyncCommand? _openTabRenameDialogCommand;
    /// <summary>
    /// Created lazily. It shows the rename dialog and updates TabName only after the model has
    /// accepted the new name; a rejected name is logged and the old one stays.
    /// </summary>
    public IAsyncCommand OpenTabRenameDialogCommand =>
        _openTabRenameDialogCommand ??= new AsyncCommand(
            async () =>
            {
                var renameDialogVm = new StatisticTabRenameDialogViewModel(TabName);
                // ConfigureAwait(true) resumes on the captured context, where TabName is then set.
                var result = await DialogController.ShowDialogAsync(renameDialogVm).ConfigureAwait(true);
                if (result == DialogResult.OK && renameDialogVm.AreAllFieldsValid && _configurationModel != null)
                {
                    if (_configurationModel!.RenameTab(TabId, renameDialogVm.TabName))
                    {
                        TabName = renameDialogVm.TabName;
                    }
                    else
                    {
                        Logger.Error("Failed to store new tab name.");
                    }
                }
            },
            this);

    private IAsyncCommand? _duplicateTabCommand;
    /// <summary>
    /// Runs the duplication on a worker thread. Only a failure is logged; nothing in this view
    /// model changes directly.
    /// </summary>
    public IAsyncCommand DuplicateTabCommand =>
        _duplicateTabCommand ??= new AsyncCommand(
            async () =>
            {
                await Task.Run(() =>
                {
                    if (!_configurationModel.DuplicateTab(TabId))
                    {
                        Logger.Error("Failed to duplicate trend statistic tab!");
                    }
                }).ConfigureAwait(true);
            },
            this);

    private IAsyncCommand? _closeTabCommand;
    /// <summary>
    /// Same pattern as duplicate: the removal request runs on a worker thread and only a failure is
    /// logged.
    /// </summary>
    public IAsyncCommand CloseTabCommand =>
        _closeTabCommand ??= new AsyncCommand(
            async () =>
            {
                await Task.Run(() =>
                {
                    if (!_configurationModel.RemoveTab(TabId))
                    {
                        Logger.Error("Failed to remove trend statistic tab!");
                    }
                }).ConfigureAwait(true);
            },
            this);

    private IAsyncCommand? _toggleSelectAllCommand;
    /// <summary>
    /// Enters busy mode for the whole operation; the using releases it when the command ends,
    /// including on exceptions.
    /// </summary>
    public IAsyncCommand ToggleSelectAllCommand =>
        _toggleSelectAllCommand ??= new AsyncCommand(
            async () =>
            {
                using var @lock = await BusyController.EnterBusyModeAsync().ConfigureAwait(true);

                await Task.Run(() =>
                {
                    // Collects only filter-matching lines whose selection differs from the target,
                    // so the model gets one batch update. Example: the flag is null (some
                    // selected), so selectAll is true and only the unselected matching lines are
                    // sent.
                    var itemsToChange = new List<TrendLineConfiguration>();

                    // Determine whether to select all or de-select all lines...
                    bool selectAll = _areAllTrendLinesSelected != true; // not `false` but `null` || `true`
                    // Configurations are gathered under the lock; the model update below runs
                    // after the lock is released.
                    lock (_trendLineViewModelsLock)
                    {
                        for (int i = 0; i < _trendLineViewModels.Count; i++)
                        {
                            var lineViewModel = _trendLineViewModels[i];
                            if (lineViewModel.DoesMatchSearchTerm)
                            {
                                var config = lineViewModel.Configuration;
                                if (selectAll)
                                {
                                    if (!config.IsSelected)
                                    {
                                        itemsToChange.Add(config);
                                    }
                                }
                                else
                                {
                                    if (config.IsSelected)
                                    {
                                        itemsToChange.Add(config);
                                    }
                                }
                            }
                        }
                    }

                    // An empty list means nothing to change, for example when every filtered line
                    // is already in the target state or no line matches.
                    if (itemsToChange.Count > 0)
                    {
                        // Apply the type-for-type config change for all these lines (would usually be one type only anyway, as the feature will be hidden in multi-source mode):
                        _configurationModel.UpdateIsSelectedRange(TabId, itemsToChange, selectAll);
                    }
                }).ConfigureAwait(true);
            },
            this);

    /// <summary>
    /// The prefix depends only on the read-only TabId, so saving and restoring always use the same
    /// prefix for this tab.
    /// </summary>
    public string GetTabViewStatePrefix()
    {
        // Well-divided by '-' or '_' for possibility to bulk remove, e.g.:
        //
        // TrendTab-0-RootComponent
        // TrendTab-0-SubComponent1
        // TrendTab-0-SubComponent2
        // TrendTab-1-RootComponent1
        // TrendTab-1-RootComponent2
        return $"TrendTab-{TabId}";
    }

    /// <summary>
    /// Cleaned term from the last filter call. Resume and rebuild apply it again to new or resumed
    /// collections.
    /// </summary>
    private string _lastUsedFilterTerm = string.Empty;
    /// <summary>
    /// Cleans the term so repeated equivalent input is skipped. A changed term updates every
    /// collection's match flags and then recomputes the select-all flag, because that flag counts
    /// only matching lines.
    /// </summary>
    public void FilterTrendlinesByName(string? filterTerm)
    {
        // Null is treated as an empty term.
        string newFilterTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(filterTerm ?? string.Empty);
        if (_lastUsedFilterTerm == newFilterTerm)
        {
            return;
        }
        else
        {
            _lastUsedFilterTerm = newFilterTerm;
        }

        lock (_trendLineViewModelsLock)
        {
            foreach (var comp in ComponentsCollections)
            {
                comp.UpdateDoesMatchSearchTerm(newFilterTerm);
            }

            UpdateAreAllLinesSelectedFlag(_trendLineViewModels);
        }
    }

    /// <summary>
    /// Looks up overall statistics first by source ID and then by value ID. Lines whose source or
    /// value is missing keep their previous statistics.
    /// </summary>
    public void UpdateStatistics(TrendDataEventArgs eventArgs)
    {
        var statistics = eventArgs.OverallStatistics;

        lock (_trendLineViewModelsLock)
        {
            for (int i = 0; i < _trendLineViewModels.Count; i++)
            {
                ComponentTrendLineViewModel trendLine = _trendLineViewModels[i];
                if (statistics.TryGetValue(trendLine.Configuration.SourceId, out var sourceStats))
                {
                    if (sourceStats.ValueStatistics.TryGetValue(trendLine.Configuration.ValueId, out TrendValueStatisticItem? itemStats))
                    {
                        trendLine.StatisticViewModel.UpdateStatistics(itemStats);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Visible averages are keyed by combined ID; lines without an entry keep their last average.
    /// </summary>
    public void UpdateStatistics(VisibleRangeStatisticsChangedEventArgs eventArgs)
    {
        var visibleRangeStatistics = eventArgs.VisibleAverage;

        lock (_trendLineViewModelsLock)
        {
            for (int i = 0; i < _trendLineViewModels.Count; i++)
            {
                var trendLine = _trendLineViewModels[i];
                if (visibleRangeStatistics.TryGetValue(trendLine.Configuration.CombinedId, out var average))
                {
                    trendLine.StatisticViewModel.UpdateVisibleAverage(average);
                }
            }
        }
    }

    /// <summary>
    /// Sets every line's tracker value to UNDEFINED.
    /// </summary>
    public void ResetStatisticsForTrackerPosition()
    {
        lock (_trendLineViewModelsLock)
        {
            for (int i = 0; i < _trendLineViewModels.Count; i++)
            {
                _trendLineViewModels[i].StatisticViewModel.TrackerPositionValue = TrendLineValue.UNDEFINED;
            }
        }
    }

    /// <summary>
    /// Null or empty input resets all lines. Otherwise any line missing from the dictionary also
    /// gets UNDEFINED, so no stale tracker value survives.
    /// </summary>
    public void SetStatisticsForTrackerPosition(IDictionary<string, TrendLineValue> trackerPosValues)
    {
        if (trackerPosValues == null || trackerPosValues.Count == 0)
        {
            ResetStatisticsForTrackerPosition();
            return;
        }

        lock (_trendLineViewModelsLock)
        {
            for (int i = 0; i < _trendLineViewModels.Count; i++)
            {
                var trendLine = _trendLineViewModels[i];
                if (!trackerPosValues.TryGetValue(trendLine.Configuration.CombinedId, out var value))
                {
                    value = TrendLineValue.UNDEFINED;
                }
                trendLine.StatisticViewModel.TrackerPositionValue = value;
            }
        }
    }

    /// <summary>
    /// Stores the new values and marks the tab dirty under the values lock. A resumed tab rebuilds
    /// at once, saving view state first; a suspended tab only clears its lines and rebuilds on the
    /// next resume.
    /// </summary>
    public async Task UpdateAvailableValuesAsync(IReadOnlyDictionary<string, IReadOnlyList<Component>>? availableValues, CancellationToken cancellationToken)
    {
        lock (_availableValuesPerSourceLock)
        {
            _isDirty = true;
            // Null becomes an empty dictionary, so GetComponentsOfInterest can tell "never set"
            // (null) apart from "nothing available".
            _availableValuesPerSource = availableValues ?? new Dictionary<string, IReadOnlyList<Component>>(0);
        }

        if (_isResuming)
        {
            // Highlight handlers are detached for the duration and reattached afterwards; the
            // rebuild itself also swaps and resumes the lines under the lock.
            SuspendTrendLineViewModels();
            // Cancellation is logged and swallowed inside the rebuild, so the lines below are
            // resumed either way.
            await RebuildComponentViewModelsAsync(true, cancellationToken).ConfigureAwait(false);
            ResumeTrendLineViewModels();
        }
        else
        {
            // Drops the view models while hidden; _isDirty makes the next resume rebuild from the
            // stored values.
            ClearTrendlines();
        }
    }

    #endregion Public Members

    #region Trendline Library Management

    /// <summary>
    /// Copies the collection list under the lock and awaits each collection outside it, since C#
    /// does not allow await inside a lock statement.
    /// </summary>
    private async Task ResumeComponentCollectionViewModelsAsync()
    {
        List<ComponentsCollectionViewModel> componentCollectionViewModels;
        lock (_trendLineViewModelsLock)
        {
            componentCollectionViewModels = ComponentsCollections.ToList();
        }

        foreach (var compsCollVm in componentCollectionViewModels)
        {
            var evaluator = _trendModel.GetValueVisibilityEvaluator(compsCollVm.SourceId);
            compsCollVm.UpdateVisibility(evaluator);
            await compsCollVm.OnResumeAsync().ConfigureAwait(false);
            compsCollVm.UpdateDoesMatchSearchTerm(_lastUsedFilterTerm);
        }
    }

    /// <summary>
    /// Same snapshot pattern as resume: copy under the lock, await outside it.
    /// </summary>
    private async Task SuspendComponentCollectionViewModelsAsync()
    {
        List<ComponentsCollectionViewModel> componentCollectionViewModels;
        lock (_trendLineViewModelsLock)
        {
            componentCollectionViewModels = ComponentsCollections.ToList();
        }

        foreach (var compsCollVm in componentCollectionViewModels)
        {
            await compsCollVm.OnSuspendAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// C# locks are reentrant, so this can be called both from inside and outside blocks that
    /// already hold the line lock.
    /// </summary>
    private void ResumeTrendLineViewModels()
    {
        lock (_trendLineViewModelsLock)
        {
            for (int i = 0; i < _trendLineViewModels.Count; i++)
            {
                ResumeTrendLineViewModel(_trendLineViewModels[i]);
            }
        }
    }

    private void SuspendTrendLineViewModels()
    {
        lock (_trendLineViewModelsLock)
        {
            for (int i = 0; i < _trendLineViewModels.Count; i++)
            {
                SuspendTrendLineViewModel(_trendLineViewModels[i]);
            }
        }
    }

    /// <remarks><see cref="_trendLineViewModelsLock"/> MUST be held by callers!</remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ResumeTrendLineViewModel(ComponentTrendLineViewModel vm)
    {
        // Removing before adding makes this idempotent: resuming an already resumed line still
        // leaves exactly one handler attached.
        vm.OnTrendLineHighlightingRequested -= OnTrendLineHighlightingRequested;
        vm.OnTrendLineHighlightingRequested += OnTrendLineHighlightingRequested;
    }

    /// <remarks><see cref="_trendLineViewModelsLock"/> MUST be held by callers!</remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SuspendTrendLineViewModel(ComponentTrendLineViewModel vm)
    {
        // Removing a handler that is not attached has no effect, so repeated suspends are
        // harmless.
        vm.OnTrendLineHighlightingRequested -= OnTrendLineHighlightingRequested;
    }

    private void ClearTrendlines()
    {
        List<ComponentsCollectionViewModel>? removedComponents;
        lock (_trendLineViewModelsLock)
        {
            // Detaches the highlight handlers before the lines are dropped.
            SuspendTrendLineViewModels();
            _trendLineViewModels.Clear();
            // TrimExcess releases the list's spare capacity, which serves the memory-freeing
            // purpose of the cleanup timer.
            _trendLineViewModels.TrimExcess();

            removedComponents = ComponentsCollections.ToList();
            ComponentsCollections.Clear();
            _trendComponents.Clear();
        }

        if (removedComponents.Count > 0)
        {
            // The suspension runs in the background and is not awaited, so the caller, possibly
            // the timer thread, returns at once. It works on the snapshot, so it needs no lock.
            Task.Run(async () =>
            {
                foreach (var trendComponent in removedComponents)
                {
                    await trendComponent.OnSuspendAsync().ConfigureAwait(false);
                }
            });
        }
    }

    /// <summary>
    /// A new timer is built on each suspend. The infinite period makes it fire only once, after
    /// CLEANUP_IN_SUSPEND_AFTER_SECONDS.
    /// </summary>
    private void EnableCleanupTimer()
    {
        // Make sure the memory of hidden tabs is freed up, in case the user forgets about them:
        _cleanupTimer = new Timer(_ =>
        {
            // Set before clearing, so the next resume knows it has to rebuild.
            _isDirty = true;
            ClearTrendlines();

            _cleanupTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); // Do not trigger another task as this only happens once after suspend.
            _cleanupTimer?.SafeDispose();
            _cleanupTimer = null;
        }, null, TimeSpan.FromSeconds(CLEANUP_IN_SUSPEND_AFTER_SECONDS), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Stops and disposes the timer; with no timer set it does nothing.
    /// </summary>
    private void DisableCleanupTimer()
    {
        _cleanupTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _cleanupTimer?.SafeDispose();
        _cleanupTimer = null;
    }

    /// <summary>
    /// Runs synchronously on the UI thread at Send priority, so the collections are registered and
    /// the view source exists before this method returns.
    /// </summary>
    private void SetupUiCollections()
    {
        ExecuteOnUiThread(() =>
        {
            // Lets worker threads change these collections under the line lock while WPF reads
            // them under the same lock.
            BindingOperations.EnableCollectionSynchronization(ComponentsCollections, _trendLineViewModelsLock);
            BindingOperations.EnableCollectionSynchronization(SelectedTrendlines, _trendLineViewModelsLock);
            // Live filtering re-evaluates items when IsEnabled changes. IsSelected is not a live
            // property, so selection changes reach the view through SelectedTrendlines rebuilds.
            _selectedEnabledTrendLinesViewSource = new CollectionViewSource()
            {
                Source = SelectedTrendlines,
                IsLiveFilteringRequested = true,
                LiveFilteringProperties = { nameof(ComponentTrendLineViewModel.IsEnabled) }
            };
            _selectedEnabledTrendLinesViewSource.Filter += FilterSelectedAndEnabledTrendLines;
        }, DispatcherPriority.Send);
    }

    /// <summary>
    /// Accepts only lines that are both selected and enabled. Any other item type is logged and
    /// hidden.
    /// </summary>
    private static void FilterSelectedAndEnabledTrendLines(object sender, FilterEventArgs e)
    {
        if (e.Item is ComponentTrendLineViewModel stat)
        {
            e.Accepted = stat.IsSelected && stat.IsEnabled;
        }
        else
        {
            Logging.Logger.Default().Warn($"Received unexpected item type '{e.Item?.GetType().Name}' for trend line filtering.");
            // Just remove by default, so there is no crash:
            e.Accepted = false;
        }
    }

    /// <summary>
    /// The pipeline drops pushes that leave IsAvailableAndEnabled unchanged and delivers on the
    /// default event loop scheduler. On an error it continues with one item built from the
    /// multi-source state as it was when this method ran, not at error time.
    /// </summary>
    private void SetupReactiveSubjects()
    {
        _toggleMultiSourceEnabledSubject = new Subject<MultiModeData>();

        _toggleMultiSourceSubscription = _toggleMultiSourceEnabledSubject?
            .DistinctUntilChanged(x => x.IsAvailableAndEnabled)
            .Latest(1, Schedulers.DefaultEventLoopScheduler)
            .OnErrorResumeNext(Observable.Return(new MultiModeData(IsMultiSourceAvailable, IsMultiSourceEnabled)))
            .Subscribe(OnMultiSourceEnabledChanged, (ex) =>
            {
                Logger.Error(nameof(_toggleMultiSourceEnabledSubject), ex);
            });

        // Initial push, so OnMultiSourceEnabledChanged runs once per resume with the current
        // state; DistinctUntilChanged always lets the first item through.
        _toggleMultiSourceEnabledSubject?.OnNext(new MultiModeData(IsMultiSourceAvailable, IsMultiSourceEnabled));
    }

    /// <summary>
    /// The subscription is disposed before the subject, and an ObjectDisposedException raised by
    /// either is swallowed.
    /// </summary>
    private void DisposeReactiveSubjects()
    {
        try
        {
            _toggleMultiSourceSubscription?.Dispose();
            _toggleMultiSourceSubscription = null;

            _toggleMultiSourceEnabledSubject?.Dispose();
            _toggleMultiSourceEnabledSubject = null;

        }
        catch (ObjectDisposedException)
        { }
    }

    /// <summary>
    /// Runs the whole rebuild on a worker. It optionally saves view state, builds new collections,
    /// restores state into them, swaps them in under the lock, then destroys the old ones outside
    /// the lock and requests statistics. Cancellation and disposal end it quietly, and
    /// IsRebuildingTrendlines is cleared in every case.
    /// </summary>
    private async Task RebuildComponentViewModelsAsync(bool saveViewState, CancellationToken cancellationToken)
    {
        try
        {
            IsRebuildingTrendlines = true;

            var task = Task.Run(async () =>
            {
                // As soon as all trendlines have been disposed, try to save the state of the UI components.
                // Originally, the call to saving the view state was made synchronously only after the call to dispose, but
                // this could lead to a deadlock in some environments where it may block resuming the trend tab for an indefinite amount of
                // time (the exact reason is still unclear, likely something in the controls' disposal deadlocking).
                if (saveViewState)
                {
                    lock (_trendLineViewModelsLock)
                    {
                        ComponentViewStateUtil.SaveViewStates(ComponentsCollections, _viewStateBundle, GetTabViewStatePrefix());
                    }
                }

                // Cancellation is checked between steps. Cancelling before the swap leaves the old
                // collections and lines in place.
                cancellationToken.ThrowIfCancellationRequested();

                // Add new components:
                var newComponentsPerSource = GetComponentsOfInterest();
                cancellationToken.ThrowIfCancellationRequested();

                // Collections come back sorted primary first, then by name; a source without a
                // cache key gets no collection.
                var componentViewModels = await GetComponentCollectionViewModelsAsync(newComponentsPerSource).ConfigureAwait(false);

                var trendlineViewModels = new List<ComponentTrendLineViewModel>();
                var filterTerm = AbstractComponentValueViewModel.GetCleanedFilterTerm(_lastUsedFilterTerm);
                // Lines are gathered across all new collections, and each collection is resumed,
                // made visible and filtered while it is not yet shown in the UI.
                foreach (var comp in componentViewModels)
                {
                    var evaluator = _trendModel.GetValueVisibilityEvaluator(comp.SourceId);

                    // Since the root component items cross collection borders, we can only retrieve the trend line view models after all are existing:
                    comp.GetValuesRecursive<ComponentTrendLineViewModel>(
                        (trendlineVm) => trendlineViewModels.Add(trendlineVm),
                        cancellationToken);

                    await comp.OnResumeAsync().ConfigureAwait(false);
                    comp.UpdateVisibility(evaluator);
                    comp.UpdateDoesMatchSearchTerm(filterTerm);
                }
                cancellationToken.ThrowIfCancellationRequested();

                // State saved under this tab's prefix is restored before the collections are
                // published.
                ComponentViewStateUtil.RestoreViewStates(componentViewModels, _viewStateBundle, GetTabViewStatePrefix(), out _);

                List<ComponentsCollectionViewModel>? removedViewModels;
                lock (_trendLineViewModelsLock)
                {
                    // All external data loaders should be updated in suspend state and become active again for resume(!):
                    SuspendTrendLineViewModels();

                    // VM base lists are flattened so the source can be easily iterated server-side for sending request w/o nested loops:
                    _trendLineViewModels.Clear();
                    _trendLineViewModels.AddRange(trendlineViewModels);
                    _trendLineViewModels.TrimExcess();

                    // Reattaches highlight handlers to the new lines; the old lines were detached
                    // just above.
                    ResumeTrendLineViewModels();

                    removedViewModels = ComponentsCollections.ToList(); // Grab a list of the ones which should be suspended later.
                    ComponentsCollections.ReplaceRange(componentViewModels);

                    // Update the trend components so that IsAllTrendLinesSelected is always set to the correct value:
                    _trendComponents.Clear();
                    // Only root items of type TrendComponentRootItemViewModel are kept; other
                    // items become null in the cast and SkipNull drops them.
                    _trendComponents.AddRange(componentViewModels.SelectMany(x => x.Components).Select(x => x as TrendComponentRootItemViewModel).SkipNull());

                    // Cleared and rebuilt from the new root items, so lines of the old collections
                    // disappear from the selected view.
                    SelectedTrendlines!.Clear();
                    RebuildFlatSelectedTrendlineLists();
                }

                // Clear the old view models and suspend them (e.g. switched back to non-multi-source or primary data source updated):
                // => Needs to happen outide the lock to avoid potential deadlock
                foreach (var trendComponent in removedViewModels)
                {
                    await trendComponent.OnDestroyAsync().ConfigureAwait(false);
                }

                // Uses the local list, which holds the same lines that were just installed.
                UpdateAreAllLinesSelectedFlag(trendlineViewModels);

                // Requests statistics so the new lines receive values.
                _dataLoaderService.RequestStatistics();
            }, cancellationToken);

            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Only logged. The old view models stay unless the swap had already happened.
            Logger.Debug($"[{nameof(TrendStatisticTabViewModel)}.{nameof(RebuildComponentViewModelsAsync)}] Task cancelled.");
        }
        catch (ObjectDisposedException)
        {
            // Service already disposed
        }
        finally
        {
            IsRebuildingTrendlines = false;
        }
    }

    /// <summary>
    /// Picks the sources to show: all of them in multi-source mode, otherwise only the primary one,
    /// and an empty map when nothing is set or the primary is missing. Example: sources A (primary)
    /// and B with multi-source off give { A }.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<Component>> GetComponentsOfInterest()
    {
        IReadOnlyDictionary<string, IReadOnlyList<Component>> result;

        lock (_availableValuesPerSourceLock)
        {
            if (_availableValuesPerSource == null)
            {
                Logger.Warn("Available trend values list was null.");
                result = new Dictionary<string, IReadOnlyList<Component>>(0);
            }
            else if (IsMultiSourceAvailable && IsMultiSourceEnabled)
            {
                // Copies the entries, so the rebuild works on a snapshot independent of later
                // changes to the field.
                result = _availableValuesPerSource.ToImmutableDictionary();
            }
            else if (_availableValuesPerSource.TryGetValue(_configurationModel.PrimarySourceId, out IReadOnlyList<Component>? comps))
            {
                result = new Dictionary<string, IReadOnlyList<Component>>(1) { { _configurationModel.PrimarySourceId, comps } };
            }
            else
            {
                Logger.Warn("Available trend values list was empty.");
                result = new Dictionary<string, IReadOnlyList<Component>>(0);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds one collection view model per source in sorted order. componentOrderOffset carries
    /// the running count of root components so ordering continues across sources. Example: the
    /// primary has 3 components and B has 2, so B starts at offset 3.
    /// </summary>
    private async Task<IReadOnlyList<ComponentsCollectionViewModel>> GetComponentCollectionViewModelsAsync(IReadOnlyDictionary<string, IReadOnlyList<Component>> componentsPerSource)
    {
        var result = new List<ComponentsCollectionViewModel>(componentsPerSource.Count);

        int componentOrderOffset = 0;
        var sortedComponents = GetOrderedComponentSourceInfos(componentsPerSource);
        for (int i = 0; i < sortedComponents.Count; i++)
        {
            var (ConstantSourceId, RuntimeSourceId, Components, DataSourceName) = sortedComponents[i];
            var configs = new Dictionary<string, TrendLineConfiguration>();
            // Configurations are looked up by constant source ID and keyed by value ID; if a value
            // ID repeats, the last configuration wins.
            foreach (var lineConfig in _configurationModel.GetLineConfigurations(TabId, ConstantSourceId.Yield(), false))
            {
                configs[lineConfig.ValueId] = lineConfig;
            }

            var viewModelArgs = new TrendComponentsViewModelFactory.TrendComponentsArgs()
            {
                Components = Components,
                ComponentOrderOffset = componentOrderOffset,
                OnUserChangedLineConfig = OnUserChangedTrendLineConfiguration,
                TrendLineConfigurations = configs,
                SourceName = DataSourceName,
            };

            var cacheKey = _trendModel.GetCacheKey(ConstantSourceId);
            // A source without a cache key gets no collection and does not advance the offset.
            if (cacheKey == default)
            {
                Logger.Error($"[{nameof(TrendStatisticTabViewModel)}.{nameof(GetComponentCollectionViewModelsAsync)}] Received no cache key for {ConstantSourceId}");
                continue;
            }

            var factory = new TrendComponentsViewModelFactory(RuntimeSourceId, cacheKey, viewModelArgs, Logger);
            // Compared by constant ID, the same ID used for sorting the primary source first.
            bool isPrimarySource = ConstantSourceId == _configurationModel.PrimarySourceId;
            var componentsCollVm = await factory.CreateComponentCollectionViewModelAsync(ComponentsUseCase.TrendSystemView, ConstantSourceId, DataSourceName, isPrimarySource).ConfigureAwait(false);
            result.Add(componentsCollVm);

            componentOrderOffset += componentsCollVm.Components.Count;
        }

        return result;
    }

    /// <summary>
    /// Maps each constant source ID to its current runtime ID and display name. It then orders the
    /// primary source first and the rest by upper-cased name, with a null name sorting as empty,
    /// ahead of the named ones.
    /// </summary>
    private IReadOnlyList<ComponentSourceInfo> GetOrderedComponentSourceInfos(IReadOnlyDictionary<string, IReadOnlyList<Component>> componentsPerSource)
    {
        if (componentsPerSource == null || componentsPerSource.Count == 0)
        {
            return new List<ComponentSourceInfo>(0);
        }

        var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
        var sortedComponents = componentsPerSource
            .Select(x =>
            {
                string constantSourceId = x.Key; // This is the constant, data source ID from the received component, which may not yet be linked to the latest runtime data source

                // Get current, runtime data source ID (instead of only saving the one from the time of the tab creation, so this updates automatically with changes):
                string runtimeSourceId = _trendModel.GetSourceIdFromConstantId(constantSourceId);
                var dataSourceName = dataSourceManager.GetSourceName(runtimeSourceId);
                return new ComponentSourceInfo(constantSourceId, runtimeSourceId, x.Value, dataSourceName);
            })
            .OrderByDescending(x => x.ConstantSourceId == _configurationModel.PrimarySourceId)
            .ThenBy(x => x.DataSourceName?.Name.ToUpperInvariant() ?? string.Empty)
            .ToList();
        return sortedComponents;
    }

    #endregion Trendline Library Management

    #region OnPropertyChanged

    /// <summary>
    /// Forwarded from every resumed line; it does nothing once Dispose has cleared the highlighter.
    /// </summary>
    private void OnTrendLineHighlightingRequested(string lineId, bool doHighlight)
    {
        _lineHighlighter?.HighlightTrendLine(lineId, doHighlight);
    }

    /// <summary>
    /// Update <see cref="AreAllTrendLinesSelected"/> based on the current state of the lines.
    /// </summary>
    /// <remarks><see cref="_trendLineViewModelsLock"/> MUST be held by callers!</remarks>
    private void UpdateAreAllLinesSelectedFlag(IReadOnlyList<ComponentTrendLineViewModel> trendLines)
    {
        // Counts only lines matching the filter and stops at the first mixed state. Example:
        // selected, selected, unselected gives 1/1, 2/2, then 2/3, so the flag becomes null. All
        // unselected ends at 0 and gives false.
        int selectedCount = 0;
        int totalCount = 0;
        for (int i = 0; i < trendLines.Count; i++)
        {
            var curTrendline = trendLines[i];
            if (curTrendline.DoesMatchSearchTerm)
            {
                totalCount++;

                if (curTrendline.IsSelected)
                {
                    selectedCount++;
                }

                // If at least 1 is selected but not all, we can break at this point:
                if (selectedCount != totalCount && selectedCount != 0)
                {
                    AreAllTrendLinesSelected = null; // = Not selected and also not de-selected == null aka partially selected
                    return;
                }
            }
        }

        // All lines are either selected (true==True==1) or none are (false==False==0):
        AreAllTrendLinesSelected = selectedCount > 0;
    }

    /// <summary>
    /// Stores the enabled flag, then either rebuilds to add the other sources or prunes everything
    /// but the primary source. It runs on the subject's scheduler.
    /// </summary>
    private void OnMultiSourceEnabledChanged(MultiModeData multiModeData)
    {
        _configurationModel.EnableMultiSourceFlag(TabId, multiModeData.IsEnabled);

        IsMultiSourceAvailableAndEnabled = multiModeData.IsAvailableAndEnabled;
        if (IsMultiSourceAvailableAndEnabled)
        {
            // Add remaining lines:
            lock (_availableValuesPerSourceLock)
            {
                // With no values or only one source there is nothing to add, so the existing tree
                // is kept.
                if (_availableValuesPerSource == null || _availableValuesPerSource.Count == 1)
                {
                    // Single source model => no need to update tree
                    return;
                }
            }

            // Started without awaiting, so the scheduler thread is not held for the duration of
            // the rebuild.
            RebuildComponentViewModelsAsync(true, CancellationToken.None).FireAndForgetSafeAsync(this);
        }
        else
        {
            // Pruning runs on a worker under the line lock, and the flag is reset in finally.
            IsRebuildingTrendlines = true;

            Task.Run(() =>
            {
                try
                {
                    // Removes the collections, root items, lines and selected entries of
                    // non-primary sources in place. It iterates backwards so RemoveAt does not
                    // shift indices still to be visited.
                    string primarySourceId = _configurationModel.PrimarySourceId;
                    lock (_trendLineViewModelsLock)
                    {
                        // Remove other sources:
                        for (int i = ComponentsCollections.Count - 1; i >= 0; i--)
                        {
                            var trendComponent = ComponentsCollections[i];
                            if (!primarySourceId.Equals(trendComponent.SourceId, StringComparison.Ordinal))
                            {
                                ComponentsCollections.RemoveAt(i);
                                // Removed collections are suspended, not destroyed, and the
                                // suspend is not awaited.
                                trendComponent.OnSuspendAsync().FireAndForgetSafeAsync(this);

                                // Prevent binding failures on the sub-trendlines:
                                foreach (var comp in trendComponent.Components.Select(x => x as TrendComponentRootItemViewModel).SkipNull())
                                {
                                    // Dropping their root items keeps
                                    // RebuildFlatSelectedTrendlineLists from picking up lines of
                                    // removed sources.
                                    _trendComponents.Remove(comp);
                                }
                            }
                        }

                        // Reset trendlines, too:
                        bool anyRemoved = false;
                        for (int i = _trendLineViewModels.Count - 1; i >= 0; i--)
                        {
                            var trendline = _trendLineViewModels[i];
                            if (!primarySourceId.Equals(trendline.Configuration.SourceId, StringComparison.Ordinal))
                            {
                                // The handler is detached before the line leaves the list.
                                SuspendTrendLineViewModel(trendline);
                                _trendLineViewModels.RemoveAt(i);
                                anyRemoved = true;
                            }
                        }

                        if (anyRemoved)
                        {
                            _trendLineViewModels.TrimExcess();
                        }

                        SelectedTrendlines!.RemoveAllExceptForPrimarySource(primarySourceId);
                    }
                }
                finally
                {
                    IsRebuildingTrendlines = false;
                }
            }).FireAndForgetSafeAsync(this);
        }
    }

    /// <summary>
    /// Callback handed to the collection factory; user edits to a line are passed to the
    /// configuration model for this tab.
    /// </summary>
    private void OnUserChangedTrendLineConfiguration(TrendLineConfiguration originalConfiguration, TrendLineConfiguration changedConfiguration)
    {
        _configurationModel.UpdateTrendLineConfiguration(TabId, originalConfiguration, changedConfiguration);
    }

    /// <summary>
    /// Ignores events for other tabs and events raised for a different primary source.
    /// </summary>
    private void OnTrendTabChanged(object? sender, TrendTabChangedEventArgs e)
    {
        // Only apply the events when the currently selected data source is the primary one:
        if (e.Configuration.TabId != TabId || _configurationModel == null || _configurationModel.PrimarySourceId != e.PrimarySourceId)
        {
            return;
        }

        TabName = e.Configuration.TabName;
        LastAppliedTrendConfig = e.Configuration.LastAppliedTrendConfigurationItem;
    }

    /// <summary>
    /// Replaces the configuration on matching lines. The selected list and the select-all flag are
    /// rebuilt only when IsSelected itself changed, so other edits stay cheap.
    /// </summary>
    private void OnTrendLineConfigurationChanged(object? sender, TrendLineConfigurationChangedEventArgs e)
    {
        if (e.TabId != TabId || _configurationModel == null || !_configurationModel.PrimarySourceId.Equals(e.PrimarySourceId, StringComparison.Ordinal))
        {
            return;
        }

        lock (_trendLineViewModelsLock)
        {
            // Nothing to do when no line of this tab has that combined ID.
            if (!ApplyChangedTrendLineConfiguration(e.Configuration))
            {
                return;
            }

            if (e.Configuration.IsSelected != e.OldConfiguration.IsSelected)
            {
                RebuildFlatSelectedTrendlineLists();
                UpdateAreAllLinesSelectedFlag(_trendLineViewModels);
            }
        }
    }

    /// <summary>
    /// Batch form. Every change is applied, and anyChange turns true once an applied change flipped
    /// IsSelected; later changes are still applied but no longer tested.
    /// </summary>
    private void OnTrendLineConfigurationRangeChanged(object? sender, TrendLineConfigurationRangeChangedEventArgs e)
    {
        if (e.TabId != TabId || _configurationModel == null || e.Changes.Count == 0 || !_configurationModel.PrimarySourceId.Equals(e.PrimarySourceId, StringComparison.Ordinal))
        {
            return;
        }

        lock (_trendLineViewModelsLock)
        {
            bool anyChange = false;
            for (int i = 0; i < e.Changes.Count; i++)
            {
                var change = e.Changes[i];
                if (ApplyChangedTrendLineConfiguration(change.Item2) && !anyChange)
                {
                    anyChange = change.Item1.IsSelected != change.Item2.IsSelected;
                }
            }

            if (anyChange)
            {
                RebuildFlatSelectedTrendlineLists();
                UpdateAreAllLinesSelectedFlag(_trendLineViewModels);
            }
        }
    }

    /// <summary>
    /// Every line with the same combined ID gets the new configuration, and the result reports
    /// whether any line matched. The callers shown hold the line lock.
    /// </summary>
    private bool ApplyChangedTrendLineConfiguration(TrendLineConfiguration newConfiguration)
    {
        // Update the relevant trend line item:
        bool anyChange = false;
        for (int i = 0; i < _trendLineViewModels.Count; i++)
        {
            var viewModel = _trendLineViewModels[i];
            if (viewModel.Configuration.CombinedId == newConfiguration.CombinedId)
            {
                viewModel.Configuration = newConfiguration;
                anyChange = true;
            }
        }
        return anyChange;
    }

    /// <summary>
    /// Callers already hold the lock, which is fine because it is reentrant. Root items marked
    /// dirty rebuild their own selected lists first, then SelectedTrendlines is rebuilt from all
    /// root items.
    /// </summary>
    private void RebuildFlatSelectedTrendlineLists()
    {
        lock (_trendLineViewModelsLock)
        {
            // Update the full trend line list (to prevent binding exceptions in the view for invisible lines)
            for (int i = 0; i < _trendComponents.Count; i++)
            {
                var comp = _trendComponents[i];
                if (comp.IsAllSelectedTrendlinesDirty)
                {
                    comp.RebuildAllSelectedTrendline();
                }
            }

            SelectedTrendlines!.Rebuild(_trendComponents);
        }
    }

    #endregion OnPropertyChanged

    #region Nested Types

    /// <summary>
    /// ConstantSourceId is the key of the available values and of the line configurations.
    /// RuntimeSourceId is the current data source it maps to, used for the factory and the display
    /// name.
    /// </summary>
    private record ComponentSourceInfo(
        string ConstantSourceId,
        string RuntimeSourceId,
        IReadOnlyList<Component> Components,
        DataSourceName DataSourceName);

    #endregion Nested Types
}
