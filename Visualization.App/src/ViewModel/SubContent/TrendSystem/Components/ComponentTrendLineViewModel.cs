/*
 * Wraps one trend line as an entry in the trend component tree that can be selected, enabled and
 * configured. The selection and enabled state come from a TrendLineConfiguration. The commands
 * never edit that configuration in place: they clone it, change the clone and pass the old and new
 * versions to OnConfigurationChangedCallback, so this view model only changes when Configuration
 * is assigned. That setter raises property changes and, when selection flips, bubbles a selected
 * or unselected event to Parent and marks the root's selected lines dirty. Highlight requests go
 * out through an event that holds each handler once.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;

using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using ZENROVEX.MVVM.Utils;

using GalaSoft.MvvmLight;

using GalaSoft.MvvmLight.Ioc;

using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Components;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.ViewModel.Dialog.TrendSystem;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.Values;

namespace Visualization.App.ViewModel.SubContent.TrendSystem.Components;

internal class ComponentTrendLineViewModel : AbstractComponentValueViewModel, IComponentValueViewModel, INotifyPropertyChanged
{
    /// <summary>
    /// Event codes that OnIsSelectedChanged sends up the tree, with this view model as the
    /// parameter.
    /// </summary>
    public const int BUBBLE_EVENT_TRENDLINE_SELECTED = 100;
    public const int BUBBLE_EVENT_TRENDLINE_UNSELECTED = 101;

    public delegate void OnTrendLineConfigurationChanged(TrendLineConfiguration oldConfiguration, TrendLineConfiguration newConfiguration);

    public ComponentTrendLineViewModel(ITrendLine trendLine, Communication.Common.Caching.CacheKey cacheKey)
        : base(trendLine.ValueDescriptor, cacheKey)
    {
        TrendLine = trendLine;
        // The statistic view model gets the controllers supplied by the base class and the same
        // trend line.
        StatisticViewModel = new TrendLineStatisticViewModel(DialogController, NavigationController, BusyController, trendLine);
    }

    public override Task OnResumeAsync()
    {
        return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads from Configuration and is false when there is none. Setting it stores nothing. A
    /// differing value runs SwitchIsSelectedCommand on the UI thread, so the change only arrives
    /// later, through the configuration callback.
    /// </summary>
    public override bool IsSelected
    {
        get
        {
            return Configuration?.IsSelected ?? false;
        }
        set
        {
            if (IsSelected != value)
            {
                ExecuteOnUiThread(() => SwitchIsSelectedCommand.Execute(null), DispatcherPriority.Normal);
            }
        }
    }

    public override bool? UpdateVisibility(IValueVisibilityEvaluator evaluator)
    {
        // Returns null for every evaluator.
        return default(bool?);
    }

    public ITrendLine TrendLine { get; }

    public string ResolvedUnit
    {
        get
        {
            // The unit is resolved once through the language manager with this view model's cache
            // key and then cached. A null result is looked up again on the next read.
            if (_backingFieldResolvedUnit is null)
            {
                ILanguageManager languageManager = SimpleIoc.Default.GetInstance<ILanguageManager>();
                _backingFieldResolvedUnit = languageManager.GetString(ValueDescriptor.UnitTextId, CacheKey);
            }
            return _backingFieldResolvedUnit;
        }
    }
    private string _backingFieldResolvedUnit;

    public required DataSourceName SourceName { get; init; }

    public TrendLineConfiguration Configuration
    {
        get
        {
            return _configuration;
        }
        set
        {
            // A null configuration is ignored, and the previous one stays in place.
            if (value is null)
            {
                return;
            }

            // Both flags are computed before the field is replaced. The first assignment raises
            // both notifications because there is nothing to compare against.
            bool reevaluateIsSelected = _configuration is null || _configuration.IsSelected != value.IsSelected;
            bool reevaluateIsEnabled = _configuration is null || _configuration.IsEnabled != value.IsEnabled;

            _configuration = value;
            RaisePropertyChanged(nameof(Configuration));

            if (reevaluateIsSelected)
            {
                OnIsSelectedChanged();
            }

            if (reevaluateIsEnabled)
            {
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }
    }
    private TrendLineConfiguration _configuration;

    public bool IsEnabled => Configuration?.IsEnabled ?? false;

    public TrendComponentRootItemViewModel ComponentRootViewModel { get; set; }

    public int OrderIndex { get; private set; }

    public TrendLineStatisticViewModel StatisticViewModel { get; }

    public required OnTrendLineConfigurationChanged OnConfigurationChangedCallback { get; init; }

    public event Action<string, bool>? OnTrendLineHighlightingRequested
    {
        add
        {
            // Removing before adding means a handler subscribed twice still runs once per request.
            InternalOnTrendLineHighlightingRequested -= value;
            InternalOnTrendLineHighlightingRequested += value;
        }
        remove
        {
            InternalOnTrendLineHighlightingRequested -= value;
        }
    }
    private event Action<string, bool>? InternalOnTrendLineHighlightingRequested;

    // Don't propagate changes if index was already determined
    public bool TrySetOrderIndex(int order)
    {
        // Zero counts as unset, so only the first positive order sticks. TrySetOrderIndex(3)
        // returns true, a later TrySetOrderIndex(5) returns false, and the index stays 3. Negative
        // values are refused, and setting 0 leaves the index open.
        if (OrderIndex != 0 || order < 0)
        {
            return false;
        }

        OrderIndex = order;
        return true;
    }

    public override string ToString()
    {
        return $"{nameof(ComponentTrendLineViewModel)}: {Caption} [{ResolvedUnit}] (Order={OrderIndex})";
    }

    public IAsyncCommand SwitchIsSelectedCommand
    {
        get
        {
            if (_switchIsSelectedCommand is null)
            {
                // Created on first access. The toggle runs on a thread-pool thread and only
                // reports the cloned, flipped configuration; IsSelected changes once the new
                // Configuration is assigned.
                _switchIsSelectedCommand = new AsyncCommand(async () =>
                {
                    await Task.Run(() =>
                    {
                        TrendLineConfiguration updatedConfiguration = Configuration.Clone();
                        updatedConfiguration.IsSelected = !updatedConfiguration.IsSelected;

                        OnConfigurationChangedCallback?.Invoke(Configuration, updatedConfiguration);
                    }).ConfigureAwait(true);
                }, this);
            }
            return _switchIsSelectedCommand;
        }
    }
    private IAsyncCommand _switchIsSelectedCommand;

    public IAsyncCommand SwitchIsEnabledCommand
    {
        get
        {
            if (_switchIsEnabledCommand is null)
            {
                _switchIsEnabledCommand = new AsyncCommand(async () =>
                {
                    await Task.Run(() =>
                    {
                        TrendLineConfiguration updatedConfiguration = Configuration.Clone();
                        updatedConfiguration.IsEnabled = !updatedConfiguration.IsEnabled;

                        // Raised before the callback, while Configuration still holds the old
                        // IsEnabled value.
                        RaisePropertyChanged(nameof(IsEnabled));

                        OnConfigurationChangedCallback?.Invoke(Configuration, updatedConfiguration);
                    }).ConfigureAwait(true);
                }, this);
            }
            return _switchIsEnabledCommand;
        }
    }
    private IAsyncCommand _switchIsEnabledCommand;

    public IAsyncCommand OpenConfigurationDialogCommand
    {
        get
        {
            if (_openConfigurationDialogCommand is null)
            {
                _openConfigurationDialogCommand = new AsyncCommand(async () =>
                {
                    // A disabled line cannot be configured, so the command returns without showing
                    // a dialog.
                    if (!Configuration.IsEnabled)
                    {
                        return;
                    }

                    // The dialog works on a clone so that cancelled edits leave the current
                    // configuration untouched.
                    TrendLineConfiguration oldConfiguration = Configuration.Clone();
                    var dialogViewModel = new TrendlineConfigurationDialogViewModel(TrendLine, oldConfiguration);

                    // The callback runs only when the user answers Yes and every dialog field
                    // validates.
                    if (await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true) == DialogResult.Yes
                        && dialogViewModel.AreAllFieldsValid)
                    {
                        await Task.Run(() =>
                        {
                            OnConfigurationChangedCallback?.Invoke(Configuration, dialogViewModel.TrendLineConfiguration);
                        }).ConfigureAwait(true);
                    }
                }, this);
            }
            return _openConfigurationDialogCommand;
        }
    }
    private IAsyncCommand _openConfigurationDialogCommand;

    public IAsyncCommand<bool> HighlightTrendLineCommand
    {
        get
        {
            if (_highlightTrendLineCommand is null)
            {
                _highlightTrendLineCommand = new AsyncCommand<bool>(doHighlight =>
                {
                    // Sends the line's CombinedId, or null when there is no configuration,
                    // together with whether to highlight or remove the highlight.
                    InternalOnTrendLineHighlightingRequested?.Invoke(Configuration?.CombinedId, doHighlight);
                }, this);
            }
            return _highlightTrendLineCommand;
        }
    }
    private IAsyncCommand<bool> _highlightTrendLineCommand;

    private void OnIsSelectedChanged()
    {
        RaisePropertyChanged(nameof(IsSelected));

        // The code is chosen from the new state, so Parent receives 100 after a select and 101
        // after an unselect.
        BubbleEventArgs args = new BubbleEventArgs(IsSelected ? BUBBLE_EVENT_TRENDLINE_SELECTED : BUBBLE_EVENT_TRENDLINE_UNSELECTED)
        {
            Parameter = this
        };

        Parent?.BubbleEvent(args);
        ComponentRootViewModel?.MarkAllSelectedTrendlinesDirty();
    }

    void IComponentValueViewModel.UpdateDoesMatchSearchTerm(in string filterTerm)
    {
        // Forwards the interface call to the inherited implementation.
        UpdateDoesMatchSearchTerm(in filterTerm);
    }
}
