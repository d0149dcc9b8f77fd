/*
 * Runs the trend screen of one data source: it owns an OxyPlotWrapper for the chart, a list of
 * TrendStatisticTabViewModel tabs, and commands for trend configurations, time navigation,
 * intervals and export. Its lifecycle is OnCreateAsync, then pairs of OnResumeAsync and
 * OnSuspendAsync, then OnDestroyAsync and Dispose. Configuration-model events and tab selection
 * lead to UpdateConfiguredTrendlinesAndSubscription, which sets the plotted trend lines and the
 * value ids the loader service is subscribed to. The loader answers through the
 * ITrendUpdatesObserver methods. Available values are rebuilt per source into two dictionaries
 * swapped under one lock, and a timer pans the view and requests data.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Common;
using Common.Data;
using Common.DataStructures.FastEnum;
using Common.Settings;
using Common.Util;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Connection;
using Communication.Manager;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Logging;
using Microsoft.Win32;
using OxyPlot;
using Visualization.App.Model.Common;
using Visualization.App.Model.Common.DataSources.Events;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config;
using Visualization.App.Model.TrendSystem.Config.Events;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Config.Util;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.Model.TrendSystem.Service.Callbacks;
using Visualization.App.Model.TrendSystem.Service.Subscription;
using Visualization.App.Model.TrendSystem.Source;
using Visualization.App.ViewModel.Dialog.Generic;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;
using Visualization.App.ViewModel.Dialog.TrendSystem;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.ViewState;
using Visualization.App.ViewModel.SubContent.Statistics;
using Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;
using Visualization.App.ViewModel.ViewState;
using Visualization.App.ViewModel.ViewState.Data;
using Visualization.App.ViewModel.ViewState.Data.Extensions;
using Visualization.App.Utils;

// ReSharper disable HeapView.DelegateAllocation
namespace Visualization.App.ViewModel.SubContent.TrendSystem;

/// <summary>
/// Tab view models, the selected tab and the plot are reached from the UI thread, thread-pool
/// tasks, Rx callbacks and the timer callback, so list and dictionary access in this class goes
/// through the locks declared below.
/// </summary>
[SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer")]
[SuppressMessage("ReSharper", "RedundantExplicitArrayCreation")]
internal class TrendSystemSubContentViewModel
    : TabSubContentViewModel, ITrendUpdatesObserver, IDisposable, IExtendedLifecycleViewModel
{
    /// <summary>
    /// The wrapper gets twice the data-request sample interval. The static interval is initialized
    /// before any instance exists, so with 1000 ms this passes 2000 ms. The same wrapper instance
    /// is handed to every tab through TrendTabArguments.
    /// </summary>
    private readonly OxyPlotWrapper _oxyPlotWrapper = new OxyPlotWrapper(TimeSpan.FromMilliseconds(REQUEST_DATA_ON_VISIBLE_RANGE_CHANGED_SAMPLE_INTERVAL.TotalMilliseconds * 2));
    /// <summary>
    /// Same object as _trendSystemHandle.ConfigurationModel, captured in the constructor; used for
    /// the horizontal range config and tab info lookups.
    /// </summary>
    private readonly TrendTabsConfigurationModel _tabsConfigurationModel;

    /// <summary>
    /// Handle from TrendConfigurationsFileSystemWatcher taken in OnResumeAsync and disposed in
    /// OnSuspendAsync or Dispose, so it only exists while the view is resumed.
    /// </summary>
    private IDisposable? _availableConfigurationsWatcherHandle;

    // Sources and corresponding trend lines
    /// Key: SourceId
    /// Value: List of components of this source
    private Dictionary<string, IReadOnlyList<Component>> _componentsPerSource
        = new Dictionary<string, IReadOnlyList<Component>>();

    /// Key: SourceId
    /// Value: (Key: ValueId, Data: ITrendLine)
    private Dictionary<string, IReadOnlyDictionary<string, ITrendLine>> _trendlinesPerSource
        = new Dictionary<string, IReadOnlyDictionary<string, ITrendLine>>();

    /// <summary>
    /// Guards _componentsPerSource and _trendlinesPerSource together; LoadAvailableValuesAsync
    /// assigns both inside one lock so readers never see components of one load paired with trend
    /// lines of another.
    /// </summary>
    private readonly object _componentsTrendLinesPerSourceLock = new object();
    /// <summary>
    /// Starts true so the first OnResumeAsync loads available values;
    /// TriggerReloadOfAvailableValuesAsync sets it again when sources or values change, and a
    /// suspended view then reloads on its next resume.
    /// </summary>
    private bool _isDirty = true;

    /// <summary>
    /// Passed to BindingOperations.EnableCollectionSynchronization for AvailableTrendConfigurations
    /// in OnCreateAsync.
    /// </summary>
    private readonly object _availableTrendConfigurationsLock = new object();

    /// <summary>
    /// Tabs of this screen. The WPF binding is synchronized on _statisticTabViewModelsLock, so
    /// every add, remove, replace and snapshot of this list in the class takes that lock.
    /// </summary>
    public RangedObservableCollection<TrendStatisticTabViewModel> StatisticTabViewModels { get; }
        = new RangedObservableCollection<TrendStatisticTabViewModel>();

    private readonly object _statisticTabViewModelsLock = new object();

    /// <summary>
    /// Last non-null total data range reported in OnTrendData; stays NULL_RANGE until data arrives.
    /// The jump and export commands use it as the reachable time span.
    /// </summary>
    private TimeStampRange AvailableTrendRange { get; set; } = TimeStampRange.NULL_RANGE;

    /// <summary>
    /// Commands are created on first access of their property and cached in these fields, so the
    /// view always binds to one instance per command.
    /// </summary>
    private IAsyncCommand? _backingFieldSaveConfigurationCommand;
    private IAsyncCommand? _backingFieldSaveAsConfigurationCommand;
    private IAsyncCommand? _backingFieldExportConfigurationCommand;
    private IAsyncCommand? _backingFieldImportConfigurationCommand;

    private IAsyncCommand<TrendConfigurationItem>? _backingFieldApplyConfigurationCommand;
    private IAsyncCommand<TrendConfigurationItem>? _backingFieldOpenConfigurationCommand;
    private IAsyncCommand<TrendConfigurationItem>? _backingFieldDeleteConfigurationCommand;

    public RangedObservableCollection<TrendConfigurationItem> AvailableTrendConfigurations { get; }


    /// Helper property that automatically decides where to get currently applied trend configuration from.
    public TrendConfigurationItem? SelectedTrendConfiguration => SelectedStatisticTab?.LastAppliedTrendConfig;

    /// <summary>
    /// Re-raises SelectedTrendConfiguration whenever the watched configuration list changes, so
    /// bindings re-read the selected tab's applied configuration.
    /// </summary>
    private void AvailableTrendConfigurations_CollectionChanged(object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(SelectedTrendConfiguration));
    }

    /// <summary>
    /// Applies a saved configuration to the currently selected tab. The model call runs on the
    /// thread pool, and only Item1 of its tuple result, the ImportResult, is used. _selectedTabInfo
    /// must be set here, since its tab id is read with a null-forgiving operator.
    /// </summary>
    private async Task ApplyTrendConfigurationItemAsync(TrendConfigurationItem configItem)
    {
        if (configItem is null)
        {
            Logger.Warn($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(ApplyTrendConfigurationItemAsync)}] Config was null.");
            return;
        }

        Logger.Debug($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(ApplyTrendConfigurationItemAsync)}] {configItem}.");

        ImportResult? importResult = (await Task.Run(async () =>
        {
#pragma warning disable ConfigureAwaitChecker
            return await _trendSystemHandle.ConfigurationModel
                .ApplyFromXmlAsync(configItem, _selectedTabInfo!.TabId)
                .ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
        }).ConfigureAwait(false)).Item1;

        // A null result is passed to the dialog helper, which returns without a dialog for null,
        // so only a non-null failed result is shown to the user.
        if (importResult is null || !importResult.WasSuccessful)
        {
            await ShowTrendConfigurationImportErrorDialogAsync(importResult, configItem);
        }
    }

    /// <summary>
    /// Builds a localized error dialog for a failed import: a known ResultCode picks a
    /// code-specific message, Unknown falls back to the generic text, and any exception is
    /// attached. Null or successful results return without a dialog.
    /// </summary>
    private static async Task ShowTrendConfigurationImportErrorDialogAsync(
        ImportResult? importResult,
        TrendConfigurationItem configItem)
    {
        if (importResult is null || importResult.WasSuccessful)
        {
            return;
        }

        IDialogController dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
        ViewLocalizationManager loc = ViewLocalizationManager.Instance;

        string title = loc.DIAG_IMPORT_TREND_CONFIG_ERROR_TITLE;
        string message = importResult.ResultCode != ImportResultCode.Unknown
            ? loc.GetLocalizedErrorMessage(importResult.ResultCode)
            : loc.DIAG_IMPORT_TREND_CONFIG_ERROR_MSG;

        GenericDialogViewModelBuilder builder = GenericDialogViewModel.FromError(title, message);

        if (importResult.Exception != null)
        {
            builder.SetException(importResult.Exception);
        }

        // Only these file-system and size codes add the configuration's path as details; all other
        // codes leave the details empty.
        switch (importResult.ResultCode)
        {
            case ImportResultCode.FileNotFound:
            case ImportResultCode.DirectoryNotFound:
            case ImportResultCode.PathTooLong:
            case ImportResultCode.IOError:
            case ImportResultCode.UnauthorizedAccess:
            case ImportResultCode.InvalidPath:
            case ImportResultCode.Empty:
            case ImportResultCode.MaxFileSizeExceeded:
                builder.SetDetails(configItem?.Path);
                break;
        }

#pragma warning disable ConfigureAwaitChecker
            await dialogController.ShowDialogAsync(builder.Build())
                .ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
    }

    /// <summary>
    /// Shared by Save, Save As and Export: the callback decides the target path for the selected
    /// tab, and null or whitespace ends the method without writing. The XML is written on the
    /// thread pool; a failed result or an exception opens an error dialog, and success pushes a
    /// snackbar notification.
    /// </summary>
    private async Task SaveCurrentConfigurationToXmlFile(Func<TrendTabInfo, Task<string?>> getTargetFilePathCallback)
    {
        TrendTabInfo? tabInfo = _selectedTabInfo;
        // Read before any await, so the written file uses the primary source loaded when the
        // command started.
        string loadedPrimarySourceId = _trendSystemHandle.ConfigurationModel.PrimarySourceId;

        if (tabInfo is null)
        {
            Logger.Warn($"[{nameof(SaveCurrentConfigurationToXmlFile)}] Configuration is currently null.");
            return;
        }

        // Copies the plot's current vertical range onto the tab info before the path is chosen, so
        // the tab info holds the Y range on screen at save time.
        _oxyPlotWrapper.GetVerticalAxisRange(out double min, out double max);
        tabInfo.YAxisLow = min;
        tabInfo.YAxisHigh = max;

#pragma warning disable ConfigureAwaitChecker
#pragma warning disable VSTHRD003
        string? filePath = await getTargetFilePathCallback(tabInfo);
#pragma warning restore VSTHRD003
#pragma warning restore ConfigureAwaitChecker

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        ExportResult? result;

        try
        {
            // The tab id is read from _selectedTabInfo inside the task, not from the tabInfo
            // captured above. An exception is converted into a failed ExportResult, so the dialog
            // below handles both failure paths.
            result = await Task.Run(async () =>
            {
                return await _trendSystemHandle.ConfigurationModel
                    .WriteConfigurationToXmlAsync(_selectedTabInfo!.TabId, filePath, loadedPrimarySourceId)
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.Error($"[{nameof(SaveCurrentConfigurationToXmlFile)}] An error occurred while trying to export the trend configuration.", e);
            result = ExportResult.FromException(e);
        }

        if (result is null || !result.WasSuccessful)
        {
            IDialogController dialogController = SimpleIoc.Default.GetInstance<IDialogController>();
            ViewLocalizationManager locStrings = ViewLocalizationManager.Instance;

            string title = locStrings.DIAG_EXPORT_TREND_CONFIG_ERROR_TITLE;
            // A missing or Unknown result code falls back to the generic export error text.
            string message = result?.ResultCode is not null && result.ResultCode != ExportResultCode.Unknown
                ? locStrings.GetLocalizedErrorMessage(result.ResultCode)
                : locStrings.DIAG_EXPORT_TREND_CONFIG_ERROR_MSG;

            GenericDialogViewModelBuilder builder = GenericDialogViewModel.FromError(title, message);

            if (result?.Exception != null)
            {
                builder.SetException(result.Exception);
            }

#pragma warning disable ConfigureAwaitChecker
            await dialogController.ShowDialogAsync(builder.Build()).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
        }
        else
        {
            IBackgroundTaskProgressReporter reporter = SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>();
            reporter.PushSnackbarNotification(ViewLocalizationManager.Instance.NOTIFY_EXPORT_TREND_CONFIG_SUCCESS);
        }
    }

    /// Guarantees that the returned path describes a non-existing file in the specified directory.
    /// Will sanitize the input.
    private string GetSuggestedNameForTrendTemplate(string? templateOrTabName, string targetDirectory)
    {
        // Builds "<source name>_-_<tab name>", converts it with GetFileNameFromName, and steps
        // through NextAvailableFilename until the path is free; only the file name part is
        // returned. Example: source "S1" and tab "Main" start from "S1_-_Main". Any exception is
        // logged and the last assigned name is returned, which before the conversion is the raw
        // input, or empty for null.
        string fileName = templateOrTabName ?? string.Empty;

        try
        {
            string sourceName = SimpleIoc.Default.GetInstance<IDataSourceManager>().GetSourceName(TabSourceInfo)?.Name ?? string.Empty;
            fileName = TrendConfigurationItem.GetFileNameFromName($"{sourceName}_-_{templateOrTabName}"); // Make sure filename is valid after replacing illegal characters
            string path = Path.Combine(targetDirectory, fileName);
            // Repeats until a candidate not on disk is found; each step derives the next candidate
            // from the previous one.
            while (File.Exists(path))
            {
                path = Common.Util.FileUtils.NextAvailableFilename(path);
            }

            fileName = Path.GetFileName(path);
        }
        catch (Exception e)
        {
            Logger.Warn($"[{nameof(GetSuggestedNameForTrendTemplate)}] An error occurred while trying to set suggested filename.", e);
        }

        return fileName;
    }

    /// <summary>
    /// Opens a configuration file as an additional tab. Exceptions from AddNewTabAsync become a
    /// failed ImportResult and are reported through the same dialog as other import failures. Any
    /// tab view model for it is created in OnTrendTabsCollectionCollectionChanged, not here.
    /// </summary>
    private async Task OpenTrendConfigurationInNewTabAsync(TrendConfigurationItem configItem)
    {
        if (configItem is null)
        {
            Logger.Warn($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(OpenTrendConfigurationInNewTabAsync)}] Config was null.");
            return;
        }

        Logger.Info($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(OpenTrendConfigurationInNewTabAsync)}] {configItem}.");

        // Workaround to not block the calling thread.
        await Task.Run(async () =>
        {
            ImportResult? result;
            try
            {
#pragma warning disable ConfigureAwaitChecker
                (result, _) = await _trendSystemHandle.ConfigurationModel
                    .AddNewTabAsync(configItem);
#pragma warning restore ConfigureAwaitChecker
            }
            catch (Exception ex)
            {
                Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(OpenTrendConfigurationInNewTabAsync)}] An unexpected exception occurred: {ex.Message}");
                result = ImportResult.FromException(ex);
            }

            if (result is null || !result.WasSuccessful)
            {
#pragma warning disable ConfigureAwaitChecker
                await ShowTrendConfigurationImportErrorDialogAsync(result, configItem);
#pragma warning restore ConfigureAwaitChecker
            }
        }).ConfigureAwait(true); // Function may continue running after CollectionChanged events of the config tabs are fired, if we don't await here. It needs to await to prevent race conditions with the config tree.
    }

    /// <summary>
    /// Save overwrites the file of the configuration last applied to the selected tab; when none
    /// was applied the path is null and nothing is written.
    /// </summary>
    public IAsyncCommand SaveConfigurationCommand => _backingFieldSaveConfigurationCommand ??= new AsyncCommand(
        async () =>
    {
        await SaveCurrentConfigurationToXmlFile(selectedTabInfo =>
        {
            return Task.FromResult(selectedTabInfo.LastAppliedTrendConfigurationItem?.Path);
        });
    }, this);

    /// <summary>
    /// Save As suggests a free name in the source's default configuration directory and shows the
    /// template-name dialog. It returns the default directory joined with the file name built from
    /// the trimmed entry. A non-affirmative result returns null, which cancels the save.
    /// </summary>
    public IAsyncCommand SaveAsConfigurationCommand => _backingFieldSaveAsConfigurationCommand ??= new AsyncCommand(
        async () =>
    {
        await SaveCurrentConfigurationToXmlFile(async selectedTabInfo =>
        {
            string defaultDirectory = TrendConfigurationUtil.GetDefaultConfigurationDirectory(TabSourceInfo, createIfNotExists: true);
            string suggestedName = GetSuggestedNameForTrendTemplate(selectedTabInfo?.TabName, defaultDirectory);
            // The suggested file name is turned back into a display name for the dialog;
            // GetFileNameFromName is applied again to whatever the user enters.
            suggestedName = TrendConfigurationItem.GetNameFromFileName(suggestedName); // Extension will be dotted later
#pragma warning disable ConfigureAwaitChecker
            var dialog = new SaveTrendTemplateAsDialogViewModel(defaultDirectory, suggestedName);
            DialogResult dialogResult = await DialogController.ShowDialogAsync(dialog).ConfigureAwait(true);
            string tempFileName = TrendConfigurationItem.GetFileNameFromName(dialog.TemplateName.Trim());
#pragma warning restore ConfigureAwaitChecker
            return dialogResult == DialogResult.Affirmative
                ? Path.Combine(defaultDirectory, tempFileName)
                : null;
        });
    }, this);

    /// <summary>
    /// Export lets the user pick any .xml path through a save-file dialog opened in the default
    /// directory with a suggested free file name; cancelling returns null.
    /// </summary>
    public IAsyncCommand ExportConfigurationCommand => _backingFieldExportConfigurationCommand ??= new AsyncCommand(
        async () =>
    {
        await SaveCurrentConfigurationToXmlFile(selectedTabInfo =>
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_XML_FILES} (.xml)|*.xml|" +
                         $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
                AddExtension = true,
                CheckPathExists = true,
                DefaultExt = ".xml",
                ValidateNames = true
            };


            string defaultDirectory = TrendConfigurationUtil.GetDefaultConfigurationDirectory(TabSourceInfo, createIfNotExists: true);
            saveFileDialog.InitialDirectory = defaultDirectory;

            try
            {
                string suggestedName = GetSuggestedNameForTrendTemplate(selectedTabInfo?.TabName, defaultDirectory);
                saveFileDialog.FileName = suggestedName;
            }
            catch (Exception e)
            {
                Logger.Warn($"[{nameof(ExportConfigurationCommand)}] An error occurred while trying to set suggested filename.", e);
            }

            if (saveFileDialog.ShowDialogCentered(null) != DialogResult.Affirmative)
            {
                return Task.FromResult((string?)null);
            }

            return Task.FromResult(saveFileDialog.FileName)!;
        });
    }, this);

    /// <summary>
    /// Import asks for one existing file. A file outside the source's default configuration
    /// directory is first copied into it under a free name, and the copy is what gets opened as a
    /// new tab, so imported templates end up in the default directory.
    /// </summary>
    public IAsyncCommand ImportConfigurationCommand => _backingFieldImportConfigurationCommand ??= new AsyncCommand(
        async () =>

    {
        string defaultDirectory = TrendConfigurationUtil.GetDefaultConfigurationDirectory(TabSourceInfo, createIfNotExists: true);

        var openFileDialog = new OpenFileDialog
        {
            Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_XML_FILES} (.xml)|*.xml|" +
                     $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
            AddExtension = true,
            CheckFileExists = true,
            CheckPathExists = true,
            DefaultExt = ".xml",
            Multiselect = false,
            ValidateNames = true,
            InitialDirectory = defaultDirectory,
        };

        if (openFileDialog.ShowDialogCentered() != DialogResult.Affirmative)
        {
            return;
        }

        TrendConfigurationItem configItem = new TrendConfigurationItem(openFileDialog.FileName);

        // Both directories are normalized with GetFullPath and compared as plain strings; any
        // mismatch triggers the copy.
        string rootImportDirectoryPath = Path.GetFullPath(TrendConfigurationUtil.GetDefaultConfigurationDirectory(TabSourceInfo, createIfNotExists: false));
        string selectedFileDirectoryPath = Path.GetFullPath(Path.GetDirectoryName(configItem.Path)!);

        if (selectedFileDirectoryPath != rootImportDirectoryPath)
        {
            // Creates the default directory when it is missing before copying into it.
            if (!Directory.Exists(rootImportDirectoryPath))
            {
                bool isDirectoryCreated = false;
                DirectoryUtil.TryCreateDirectoryWithPermissions(rootImportDirectoryPath, ref isDirectoryCreated);
            }
            string targetFilePath = Path.Combine(rootImportDirectoryPath, Path.GetFileName(openFileDialog.FileName));
            while (File.Exists(targetFilePath))
            {
                targetFilePath = Common.Util.FileUtils.NextAvailableFilename(targetFilePath);
            }
            Logger.Info($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(ImportConfigurationCommand)}] Copying file to {targetFilePath}");
            File.Copy(configItem.Path, targetFilePath);

            configItem = new TrendConfigurationItem((targetFilePath));
        }

        await OpenTrendConfigurationInNewTabAsync(configItem).ConfigureAwait(true);
    }, this);

    /// <summary>
    /// Null items are ignored. After the apply finishes, SelectedTrendConfiguration is re-raised so
    /// bindings pick up the tab's newly applied configuration.
    /// </summary>
    public IAsyncCommand<TrendConfigurationItem> ApplyConfigurationCommand => _backingFieldApplyConfigurationCommand ??= new AsyncCommand<TrendConfigurationItem>(async configItem =>
    {
        if (configItem == null)
        {
            return;
        }

        await ApplyTrendConfigurationItemAsync(configItem).ConfigureAwait(true);

        RaisePropertyChanged(nameof(SelectedTrendConfiguration));
    }, this);

    /// <summary>
    /// Opens the chosen configuration as an additional tab instead of applying it to the current
    /// one.
    /// </summary>
    public IAsyncCommand<TrendConfigurationItem> OpenConfigurationCommand => _backingFieldOpenConfigurationCommand ??= new AsyncCommand<TrendConfigurationItem>(OpenTrendConfigurationInNewTabAsync, this);

    /// <summary>
    /// Deletes a configuration file after an OK/Cancel confirmation. Items without a path are
    /// ignored, and a delete failure is only logged, so the command does not throw for it.
    /// </summary>
    public IAsyncCommand<TrendConfigurationItem> DeleteConfigurationCommand => _backingFieldDeleteConfigurationCommand ??= new AsyncCommand<TrendConfigurationItem>(async configItem =>
    {
        if (string.IsNullOrWhiteSpace(configItem?.Path))
        {
            return;
        }

        ViewLocalizationManager locStrings = ViewLocalizationManager.Instance;
        GenericDialogViewModel dialog = GenericDialogViewModel.FromWarning(
                locStrings.DIAG_DELETE_TREND_CONFIG_TITLE,
                locStrings.DIAG_DELETE_TREND_CONFIG_MSG(configItem.Name))
            .SetDisplayButtons(MessageBoxButton.OKCancel)
            .Build();
#pragma warning disable ConfigureAwaitChecker
        DialogResult dialogResult = await DialogController.ShowDialogAsync(dialog).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
        if (dialogResult != DialogResult.Affirmative)
        {
            return;
        }

        try
        {
            File.Delete(configItem.Path);
        }
        catch (Exception e)
        {
            Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(DeleteConfigurationCommand)}] Failed to delete file '{configItem.Path}': {e.Message}");
        }
    }, this);


    /// <summary>
    /// Attaches or detaches the four configuration-model handlers. Subscribing without a model logs
    /// an error and does nothing; unsubscribing tolerates a missing handle or model, so it can run
    /// during teardown.
    /// </summary>
    private void SubscribeToTabConfigurationModelEvents(bool subscribe)
    {
        Logger.Debug($"Subscribe to tab configuration events: {subscribe}");

        if (subscribe)
        {
            if (_trendSystemHandle?.ConfigurationModel is null)
            {
                Logger.Error("Trend tab configuration model was null while trying to subscribe to events!");
                return;
            }

            _trendSystemHandle.ConfigurationModel.OnTrendTabsCollectionChanged += OnTrendTabsCollectionCollectionChanged;
            _trendSystemHandle.ConfigurationModel.OnTrendLineConfigurationChanged += OnTrendLineConfigurationChanged;
            _trendSystemHandle.ConfigurationModel.OnTrendLineConfigurationRangeChanged += OnTrendLineConfigurationRangeChanged;
            _trendSystemHandle.ConfigurationModel.OnTrendTabChanged += OnTrendTabChanged;
        }
        else
        {
            if (_trendSystemHandle?.ConfigurationModel is not null)
            {
                _trendSystemHandle.ConfigurationModel.OnTrendTabsCollectionChanged -= OnTrendTabsCollectionCollectionChanged;
                _trendSystemHandle.ConfigurationModel.OnTrendLineConfigurationChanged -= OnTrendLineConfigurationChanged;
                _trendSystemHandle.ConfigurationModel.OnTrendLineConfigurationRangeChanged -= OnTrendLineConfigurationRangeChanged;
                _trendSystemHandle.ConfigurationModel.OnTrendTabChanged -= OnTrendTabChanged;
            }
        }
    }

    // Actual event handling for tab configuration model

    private void OnTrendTabsCollectionCollectionChanged(object? sender, TrendTabCollectionChangedEventArgs e)
    {
        // Handles tabs added to or removed from the configuration model; events for another
        // primary source are rejected. An added tab gets a new view model that is created,
        // inserted, given the current available values and selected on a thread-pool task. A
        // removed tab is deselected if needed, taken out of the list, its saved view state
        // dropped, and then suspended, destroyed and disposed off the calling thread.
        if (!e.PrimarySourceId.Equals(_trendSystemHandle.ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
        {
            Logger.Error("Unexpected primary trend data source mismatch in event callback.");
            return;
        }

        Logger.Info($"[{nameof(TrendSystemSubContentViewModel)}] Tab {e.TabInfo.TabName} {(e.IsAdded ? "added" : "removed")}");

        if (e.IsAdded)
        {
            var args = new TrendTabArguments(
                e.TabInfo.TabId,
                _oxyPlotWrapper,
                _trendSystemHandle.ConfigurationModel,
                _trendSystemHandle.LoaderService,
                _savedInstance,
                IsMultiSourceModeAvailable);

            var newVm = new TrendStatisticTabViewModel(
                args,
                NavigationController,
                BusyController);

            // Reading Token from a disposed source throws ObjectDisposedException; the new tab is
            // then set up without cancellation.
            CancellationToken token;

            try
            {
                token = _cancellationTokenSource?.Token ?? CancellationToken.None;
            }
            catch (ObjectDisposedException)
            {
                token = CancellationToken.None;
            }

            try
            {
                Task.Run(async () =>
                {
#pragma warning disable ConfigureAwaitChecker
                    await newVm.OnCreateAsync().ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker

                    // The tab is inserted only after OnCreateAsync completes, so the list never
                    // holds a tab that is not created yet.
                    lock (_statisticTabViewModelsLock)
                    {
                        StatisticTabViewModels.Add(newVm);
                    }

                    IReadOnlyDictionary<string, IReadOnlyList<Component>> availableValues;

                    // Only the dictionary reference is taken under the lock; this class replaces
                    // the dictionaries in LoadAvailableValuesAsync rather than changing them, so
                    // the reference stays consistent after the lock is released.
                    lock (_componentsTrendLinesPerSourceLock)
                    {
                        availableValues = _componentsPerSource;
                    }

#pragma warning disable ConfigureAwaitChecker
                    await newVm.UpdateAvailableValuesAsync(availableValues, token).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker

                    // Goes through the SelectedStatisticTab setter, which switches plot lines and
                    // subscriptions to the new tab.
                    SelectedStatisticTab = newVm;
                }, token).FireAndForgetSafeAsync(this);
            }
            catch (OperationCanceledException)
            {
                Logger.Debug($"[{nameof(OnTrendTabsCollectionCollectionChanged)}] Operation cancelled.");
            }
            catch (ObjectDisposedException) { }

            return;
        }

        // When the removed tab is the selected one, the selection moves first, so lines and
        // subscriptions switch before the tab leaves the list; otherwise the tab is found by id.
        TrendStatisticTabViewModel? removeTabViewModel = SelectedStatisticTab;

        // Changing SelectedStatisticTab implicitly changes _selectedTabInfo, now referring to updated value
        if (removeTabViewModel?.TabId == e.TabInfo.TabId)
        {
            lock (_statisticTabViewModelsLock)
            {
                int removedIndex = StatisticTabViewModels.IndexOf(removeTabViewModel);
                // IndexOf is taken while the removed tab is still in the list; at index 0
                // the first other tab is selected, and the removal follows below.
                SelectedStatisticTab = removedIndex >= 1 ? StatisticTabViewModels[removedIndex - 1] : StatisticTabViewModels.FirstOrDefault(x => x != removeTabViewModel);
            }
        }
        else
        {
            lock (_statisticTabViewModelsLock)
            {
                removeTabViewModel = StatisticTabViewModels
                    .FirstOrDefault(x => x.TabId == e.TabInfo.TabId);
            }
        }

        if (removeTabViewModel is not null)
        {
            // Selected Trend System View after tab reference is deleted
            lock (_statisticTabViewModelsLock)
            {
                StatisticTabViewModels.Remove(removeTabViewModel);
            }

            // Removes the bundle entries stored under the removed tab's prefix, so its view state
            // does not remain in the saved instance.
            ComponentViewStateUtil.RemoveViewState(_savedInstance, removeTabViewModel.GetTabViewStatePrefix());

            // Teardown runs on the thread pool in the order suspend, destroy, dispose; failures go
            // to FireAndForgetSafeAsync with this view model as handler.
            Task.Run(async () =>
            {
                await removeTabViewModel.OnSuspendAsync().ConfigureAwait(false);
                await removeTabViewModel.OnDestroyAsync().ConfigureAwait(false);
                removeTabViewModel.Dispose();
            }).FireAndForgetSafeAsync(this);
        }
    }

    /// <summary>
    /// Handles a batch of line configuration changes for one tab; only the selected tab affects the
    /// plot, so other tabs are ignored. Each pair is classified: becoming selected adds, becoming
    /// unselected removes, and an unchanged selection is an update. A null old configuration always
    /// lands in add or remove, so the update branch always has an old value. Example: old selected,
    /// new unselected removes; old null, new selected adds.
    /// </summary>
    private void OnTrendLineConfigurationRangeChanged(object? sender, TrendLineConfigurationRangeChangedEventArgs e)
    {
        Logger.Debug($"OnTrendLineConfigurationRangeChanged: {e.Changes.Count} changes.");

        if (!e.PrimarySourceId.Equals(_trendSystemHandle.ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
        {
            Logger.Error("Unexpected primary trend data source mismatch in event callback.");
            return;
        }

        if (e.TabId != SelectedStatisticTab?.TabId)
        {
            return;
        }

        var configsToAdd = new List<TrendLineConfiguration>();
        var configsToRemove = new List<TrendLineConfiguration>();
        var configsToUpdate = new List<(TrendLineConfiguration Old, TrendLineConfiguration New)>();

        foreach ((TrendLineConfiguration? oldConfig, TrendLineConfiguration newConfig) in e.Changes)
        {
            bool hasToAdd = newConfig.IsSelected && (oldConfig == null || !oldConfig.IsSelected);
            bool hasToRemove = !newConfig.IsSelected && (oldConfig == null || oldConfig.IsSelected);

            if (hasToAdd)
            {
                configsToAdd.Add(newConfig);
            }
            else if (hasToRemove)
            {
                configsToRemove.Add(newConfig);
            }
            else
            {
                configsToUpdate.Add((oldConfig!, newConfig));
            }
        }

        foreach (TrendLineConfiguration config in configsToAdd)
        {
            ITrendLine? trendLineInfo = GetTrendLineInfo(config);
            if (trendLineInfo is null)
            {
                Logger.Error("OnTrendLineConfigurationRangeChanged: Trend line to add not found!");
                continue;
            }
            _oxyPlotWrapper.AddTrendLine(trendLineInfo, config);
        }

        foreach (TrendLineConfiguration config in configsToRemove)
        {
            _oxyPlotWrapper.RemoveTrendLine(config);
        }

        // Updates are passed to the wrapper in one call for the whole batch.
        _oxyPlotWrapper.UpdateTrendLineConfigurationRange(configsToUpdate);

        // Subscription handling for multiple changes can not be refactored into one call,
        // because list of added config could be empty and list of removed could contain multiple values

        var subListChanges = new List<(string, string)>();
        // Unsubscriptions are sent before subscriptions, grouped by source id. Example: removals
        // (A, v1), (A, v2), (B, v3) give two Unsubscribe calls, A with [v1, v2] and B with [v3].
        foreach (TrendLineConfiguration config in configsToRemove)
        {
            subListChanges.Add((config.SourceId, config.ValueId));
        }

        TrendSubscriptionChangeInfo.SubscriptionMode mode = TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe;
        foreach (var groupedChanges in subListChanges.GroupBy(x => x.Item1))
        {
            var info = new TrendSubscriptionChangeInfo(
                groupedChanges.Key,
                mode,
                groupedChanges.Select(x => x.Item2).ToList());

            _trendSystemHandle.LoaderService.UpdateSubscription(info);
        }

        subListChanges.Clear();

        foreach (TrendLineConfiguration config in configsToAdd)
        {
            subListChanges.Add((config.SourceId, config.ValueId));
        }

        // Added lines are subscribed the same way, one Subscribe call per source.
        mode = TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe;
        foreach (var groupedChanges in subListChanges.GroupBy(x => x.Item1))
        {
            var info = new TrendSubscriptionChangeInfo(
                groupedChanges.Key,
                mode,
                groupedChanges.Select(x => x.Item2).ToList());

            _trendSystemHandle.LoaderService.UpdateSubscription(info);
        }
    }

    /// <summary>
    /// Single-line change. A primary-source mismatch is only logged here and processing continues,
    /// unlike the tab collection handler. Only the selected tab matters. When there is no old
    /// configuration, IsSelected compared with a null bool? is always unequal, so the change is
    /// treated as a selection change; any other change is passed to the wrapper as an update.
    /// </summary>
    private void OnTrendLineConfigurationChanged(object? sender, TrendLineConfigurationChangedEventArgs e)
    {
        if (!e.PrimarySourceId.Equals(_trendSystemHandle.ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
        {
            Logger.Warn("Unexpected primary trend data source mismatch in event callback.");
        }

        TrendTabInfo? selectedTabInfo = _selectedTabInfo;
        if (selectedTabInfo is null || e.TabId != selectedTabInfo.TabId)
        {
            return;
        }

        if (e.Configuration.IsSelected != e.OldConfiguration?.IsSelected)
        {
            OnTrendConfigurationLineConfigurationChanged_IsSelectedChanged(e.Configuration);
        }
        else
        {
            // Color from config has changed...
            _oxyPlotWrapper.UpdateTrendLineConfiguration(e.Configuration, e.OldConfiguration);
        }
    }

    /// <summary>
    /// Adds or removes the plot line for one configuration, then subscribes or unsubscribes its
    /// single value id. A selected line whose trend line is missing from the loaded dictionaries is
    /// only logged, but its subscription is still requested.
    /// </summary>
    private void OnTrendConfigurationLineConfigurationChanged_IsSelectedChanged(TrendLineConfiguration configuration)
    {
        // Update plot results
        if (configuration.IsSelected)
        {
            ITrendLine? trendLineInfo = GetTrendLineInfo(configuration);
            if (trendLineInfo is null)
            {
                Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(OnTrendConfigurationLineConfigurationChanged_IsSelectedChanged)}] Could not find trend line info!");
            }
            else
            {
                _oxyPlotWrapper.AddTrendLine(trendLineInfo, configuration);
            }
        }
        else
        {
            _oxyPlotWrapper.RemoveTrendLine(configuration);
        }

        // Update data subscription
        TrendSubscriptionChangeInfo.SubscriptionMode subMode = configuration.IsSelected
            ? TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe
            : TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe;

        var subChange = new TrendSubscriptionChangeInfo(
            configuration.SourceId,
            subMode,
            new List<string>(1) { configuration.ValueId });

        _trendSystemHandle.LoaderService.UpdateSubscription(subChange);
    }

    /// <summary>
    /// Tab-level change for the selected tab: stores the new tab info, applies its Y range unless
    /// the event says to ignore it, and rebuilds lines and subscriptions only when multi-source
    /// mode was switched. The comparison uses the tab info read before the assignment, so it
    /// compares old against new.
    /// </summary>
    private void OnTrendTabChanged(object? sender, TrendTabChangedEventArgs e)
    {
        if (!e.PrimarySourceId.Equals(_trendSystemHandle.ConfigurationModel.PrimarySourceId, StringComparison.Ordinal))
        {
            Logger.Warn("Unexpected primary trend data source mismatch in event callback.");
        }

        TrendTabInfo? selectedTabInfo = _selectedTabInfo;
        if (selectedTabInfo is null || e.Configuration.TabId != selectedTabInfo.TabId)
        {
            return;
        }

        _selectedTabInfo = e.Configuration;

        if (!e.DoIgnoreYAxisRange)
        {
            _oxyPlotWrapper.SetVerticalAxisRange(e.Configuration.YAxisLow, e.Configuration.YAxisHigh);
        }

        // Secondary trend lines need to be updated
        if (e.Configuration.IsMultiSourceEnabled != selectedTabInfo.IsMultiSourceEnabled)
        {
            UpdateConfiguredTrendlinesAndSubscription(e.Configuration, hasTabChanged: false);
        }
    }

    /// <summary>
    /// Whether the trend line side panel is collapsed; saved and restored through the bundle under
    /// BUNDLE_KEY_TREND_LINES_PANEL_COLLAPSED.
    /// </summary>
    private bool _isTrendlinesPanelCollapsed;

    private const string BUNDLE_KEY_TREND_LINES_PANEL_COLLAPSED = "TREND_LINES_PANEL_COLLAPSED";
    private const string BUNDLE_KEY_TREND_USER_EXPORT_MODE = "TREND_USER_EXPORT_MODE";
    private const string BUNDLE_KEY_TREND_USER_EXPORT_RANGE_MODE = "TREND_USER_EXPORT_RANGE_MODE";

    /// <summary>
    /// Lowest timer period while suspended: a 5 s refresh interval becomes 20 s in background,
    /// while 30 s stays 30 s.
    /// </summary>
    private const int REFRESH_INTERVAL_BACKGROUND_MIN_MS = 20000;

    /* Horizontal padding of the service request (and the visible part of the plot view) in relation to
     * the selected time range in the horizontal range config */
    private const int HORIZONTAL_PADDING_MS = 2000;

    private readonly TrendSystemHandle _trendSystemHandle;
    /// <summary>
    /// True for connection sources; selects live plot boundaries, skips the end-of-file pause in
    /// the timer and picks live sources for export.
    /// </summary>
    private readonly bool _isConnection;
    private readonly ITrendModel _trendModel;
    /// <summary>
    /// Drives AutoPanAndDataRequestTimerOnElapsed; its period is the handle's RefreshInterval in
    /// foreground and at least REFRESH_INTERVAL_BACKGROUND_MIN_MS while suspended.
    /// </summary>
    private Timer? _autoPanAndDataRequestTimer;
    /// <summary>
    /// Set first by Dispose; event handlers, the timer callback, OnDestroyAsync and the line
    /// rebuild check it to stop work after teardown.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// True between OnResumeAsync and OnSuspendAsync; reloads and rebuilds triggered by trend model
    /// events only run immediately while it is set.
    /// </summary>
    private bool _isResuming;

    /// <summary>
    /// Cancels available-value loading and new-tab setup. It is cancelled in OnDestroyAsync and
    /// cancelled and disposed in Dispose, which is why reads of Token handle
    /// ObjectDisposedException.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    /// <summary>
    /// Tab info of the selected tab, refreshed on tab change, tab events and before export; read
    /// into a local before use since other threads reassign it.
    /// </summary>
    private TrendTabInfo? _selectedTabInfo;

    /// <summary>
    /// Window of the Rx Sample stage for visible range changes: at most one data request per second
    /// while the user pans or zooms.
    /// </summary>
    private static readonly TimeSpan REQUEST_DATA_ON_VISIBLE_RANGE_CHANGED_SAMPLE_INTERVAL = TimeSpan.FromMilliseconds(1000);

    /// <summary>
    /// Old and new selected tab, carried through the selection subject to
    /// OnSelectedStatisticTabChanged.
    /// </summary>
    private readonly struct SelectedTabChangeInfo
    {
        public TrendStatisticTabViewModel? OldSelectedTabViewModel { get; }

        public TrendStatisticTabViewModel? NewSelectedTabViewModel { get; }

        public SelectedTabChangeInfo(
            TrendStatisticTabViewModel? oldSelectedTabViewModel,
            TrendStatisticTabViewModel? newSelectedTabViewModel)
        {
            OldSelectedTabViewModel = oldSelectedTabViewModel;
            NewSelectedTabViewModel = newSelectedTabViewModel;
        }
    }

    /// <summary>
    /// Created in SetupReactiveSubjects on resume and disposed on suspend; while null, the
    /// SelectedStatisticTab setter updates tab info directly instead of pushing a change.
    /// </summary>
    private Subject<SelectedTabChangeInfo>? _onSelectedStatisticTabChangedSubject;
    private IDisposable? _onSelectedStatisticTabChangedSubscription;

    /// <summary>
    /// Fed by OnVisiblePlotRangeChanged and sampled before
    /// RequestTrendDataOnVisiblePlotRangeChanged runs; exists only while resumed.
    /// </summary>
    private Subject<Unit>? _requestDataVisibleRangeChangedSubject;
    private IDisposable? _requestDataVisibleRangeChangedSubscription;

    public bool IsTrendlinesPanelCollapsed
    {
        get => _isTrendlinesPanelCollapsed;
        set => SetBackingField(ref _isTrendlinesPanelCollapsed, value);
    }

    public global::OxyPlot.PlotModel OxyPlotModel => _oxyPlotWrapper.OxyPlotModel;

    /// <summary>
    /// Set true at the end of OnResumeAsync and false in OnSuspendAsync.
    /// </summary>
    private bool _backingFieldIsUserInteractionWithPlotViewEnabled;

    public bool IsUserInteractionWithPlotViewEnabled
    {
        get => _backingFieldIsUserInteractionWithPlotViewEnabled;
        private set => SetBackingField(ref _backingFieldIsUserInteractionWithPlotViewEnabled, value);
    }

    /// <summary>
    /// Set from outside. While true, the timer stops auto-panning and only requests data for the
    /// plot's own range, and OnVisiblePlotRangeChanged writes the user's range back to the
    /// configuration.
    /// </summary>
    private bool _backingFieldIsUserInteractingWithPlotView;

    public bool IsUserInteractingWithPlotView
    {
        get => _backingFieldIsUserInteractingWithPlotView;
        set => SetBackingField(ref _backingFieldIsUserInteractingWithPlotView, value);
    }

    /// <summary>
    /// Stored in ViewStateBundle under "TREND_SEARCH_TERM" instead of a field; the default is an
    /// empty string and null is stored as empty.
    /// </summary>
    public string TrendLineSearchTerm
    {
#pragma warning disable CS8603
        get => ViewStateBundle.GetString("TREND_SEARCH_TERM", string.Empty);
#pragma warning restore CS8603
        set
        {
            // Equal values return early, so no bundle write or change notification happens.
            if (TrendLineSearchTerm == value)
            {
                return;
            }

            var setBundleValueCommand = new SetBundleValueCommand();
            setBundleValueCommand.PutString("TREND_SEARCH_TERM", value ?? string.Empty);
            ViewStateBundle = setBundleValueCommand;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Both forward to the selected tab and are null when no tab is selected; the null-forgiving
    /// operator only removes the compiler warning.
    /// </summary>
    public RangedObservableCollection<ComponentsCollectionViewModel> SelectedTabComponents => SelectedStatisticTab?.ComponentsCollections!;

    public System.ComponentModel.ICollectionView SelectedAndEnabledTrendlinesView => SelectedStatisticTab?.SelectedAndEnabledTrendLinesView!;

    private bool _backingFieldIsMultiSourceModeAvailable;

    /// <summary>
    /// True when more than one source of this tab's source type exists; a change is copied to every
    /// tab under the tab list lock.
    /// </summary>
    public bool IsMultiSourceModeAvailable
    {
        get => _backingFieldIsMultiSourceModeAvailable;
        private set
        {
            if (SetBackingField(ref _backingFieldIsMultiSourceModeAvailable, value))
            {
                lock (_statisticTabViewModelsLock)
                {
                    foreach (TrendStatisticTabViewModel? model in StatisticTabViewModels)
                    {
                        model.IsMultiSourceAvailable = value;
                    }
                }
            }
        }
    }

    private TrendStatisticTabViewModel? _backingFieldSelectedStatisticTab;

    /// <summary>
    /// Null selects the first tab. After the property notifications, the change is pushed into the
    /// selection subject so OnSelectedStatisticTabChanged switches plot and subscriptions. When the
    /// subject is missing or disposed, as before resume or after suspend, only the tab info, the
    /// model's SelectedTabId and the Y axis range are updated here.
    /// </summary>
    public TrendStatisticTabViewModel? SelectedStatisticTab
    {
        get => _backingFieldSelectedStatisticTab;
        set
        {
            // Compared against the value passed in, before the null fallback to the first tab.
            if (_backingFieldSelectedStatisticTab == value)
            {
                return;
            }

            TrendStatisticTabViewModel? previousTabViewModel = _backingFieldSelectedStatisticTab;
            TrendStatisticTabViewModel? newTabViewModel = value ?? StatisticTabViewModels.FirstOrDefault();

            _backingFieldSelectedStatisticTab = newTabViewModel;

            RaisePropertyChanged(nameof(SelectedStatisticTab));
            RaisePropertyChanged(nameof(SelectedTabComponents));
            RaisePropertyChanged(nameof(SelectedAndEnabledTrendlinesView));
            RaisePropertyChanged(nameof(SelectedTrendConfiguration));

            bool delayedCall = false;

            try
            {
                if (_onSelectedStatisticTabChangedSubject is null)
                {
                    delayedCall = true;
                }
                else
                {
                    _onSelectedStatisticTabChangedSubject?.OnNext(new SelectedTabChangeInfo(
                        previousTabViewModel,
                        newTabViewModel));
                }
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Warn($"[{nameof(SelectedStatisticTab)}.set] _onSelectedStatisticTabChangedSubject is already disposed.", ex);
                delayedCall = true;
            }

            if (delayedCall)
            {
                int? selectedTabId = newTabViewModel?.TabId;

                _selectedTabInfo = selectedTabId is not null
                    ? _trendSystemHandle?.ConfigurationModel?.GetTabInfo(selectedTabId.Value)
                    : null;

                if (_trendSystemHandle?.ConfigurationModel is not null)
                {
                    _trendSystemHandle.ConfigurationModel.SelectedTabId = _selectedTabInfo?.TabId;
                }

                if (_selectedTabInfo is not null)
                {
                    _oxyPlotWrapper?.SetVerticalAxisRange(_selectedTabInfo.YAxisLow, _selectedTabInfo.YAxisHigh);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors the loader service state reported in OnTrendStateChanged; SwitchResumeCommand and
    /// the end-of-file check in the timer read it.
    /// </summary>
    private bool _backingFieldIsTrendResuming;

    public bool IsTrendResuming
    {
        get => _backingFieldIsTrendResuming;
        set => SetBackingField(ref _backingFieldIsTrendResuming, value);
    }

    /// <summary>
    /// Starts true so the view shows loading until the first LoadAvailableValuesAsync finishes;
    /// that method resets it in its finally block.
    /// </summary>
    private bool _backingFieldIsLoadingAvailableValues = true;

    public bool IsLoadingAvailableValues
    {
        get => _backingFieldIsLoadingAvailableValues;
        private set => SetBackingField(ref _backingFieldIsLoadingAvailableValues, value);
    }

    /// <summary>
    /// Time difference of the live connection; set in the constructor and on the connection's
    /// OnTimeChanged event, and zero for other sources.
    /// </summary>
    private TimeSpan _backingFieldTimeDifference = TimeSpan.Zero;
    public TimeSpan TimeDifference
    {
        get => _backingFieldTimeDifference;
        private set => SetBackingField(ref _backingFieldTimeDifference, value);
    }

    private IAsyncCommand? _openAddStatisticTabDialogCommand;
    private IAsyncCommand? _switchTrendlinesPanelVisibilityCommand;
    private IAsyncCommand? _switchResumeCommand;
    private IAsyncCommand? _jumpToLiveValueCommand;
    private IAsyncCommand? _openJumpToTimestampDialogCommand;
    private IAsyncCommand? _openIntervalConfigurationDialogCommand;
    private IAsyncCommand<string>? _searchCommand;
    private IAsyncCommand? _trendExportCommand;

#region Helper

    /// <summary>
    /// Throws ArgumentNullException without a handle. For connection sources it applies the live
    /// minimum visible range, follows the connection's time difference and marks the view as live;
    /// GetConnection's result is assumed non-null there. The watched configuration collection for
    /// this source is fetched and its change handler attached.
    /// </summary>
    public TrendSystemSubContentViewModel(
        AbstractDataSourceInfo tabSourceInfo,
        TrendSystemHandle handle,
        Bundle savedInstance,
        INavigationController navigationController,
        IBusyController busyController) : base(tabSourceInfo, savedInstance, navigationController, busyController)
    {
        _trendModel = SimpleIoc.Default.GetInstance<ITrendModel>();

        _trendSystemHandle = handle ?? throw new ArgumentNullException(nameof(handle));
        _tabsConfigurationModel = _trendSystemHandle.ConfigurationModel;

        if (TabSourceInfo.SourceType == DataSourceType.Connection)
        {
            _oxyPlotWrapper.MinimumAllowedRange = ITrendModel.DEFAULT_VISIBLE_RANGE_LIVE;

            IBoilerConnection connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(tabSourceInfo.SourceId)!;
            connection.OnTimeChanged += UpdateTimeDifference;
            TimeDifference = connection.ConnectionInfo.TimeDifference;

            _isConnection = true;
        }
        else
        {
            _isConnection = false;
        }

        AvailableTrendConfigurations = TrendConfigurationsFileSystemWatcher.Instance.GetObservableCollection(tabSourceInfo);
        AvailableTrendConfigurations.CollectionChanged += AvailableTrendConfigurations_CollectionChanged;
    }

    /// HELPER: DO NOT CALL FROM WITHIN ANYWHERE BUT A VIEWSTATE METHOD
    protected override async Task OnResumeAsync(IReadOnlyBundle savedInstance)
    {
        // Set first, so reload triggers fired during the resume already run immediately.
        _isResuming = true;
        LogOnResume();
        UpdateIsMultiSourceModeAvailable(TabSourceInfo.SourceType);
        RestoreViewState(savedInstance);

#pragma warning disable ConfigureAwaitChecker
        // The rest of the resume runs on the thread pool: take a watcher handle, re-enable plot
        // invalidation, refresh boundaries and visible range from loader and configuration, and
        // redraw the plot.
        await Task.Run(async () =>
        {
            _availableConfigurationsWatcherHandle = TrendConfigurationsFileSystemWatcher.Instance.GetWatcherHandle();

            _oxyPlotWrapper.EnableInvalidate(true);
            TimeStampRange availableRange = _trendSystemHandle.LoaderService.AvailableRange;

            _oxyPlotWrapper.UpdateHorizontalRangeBoundaries(availableRange, _isConnection);

            TimeStampRange visibleRange = _tabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();

            _oxyPlotWrapper.UpdateHorizontalRangeVisible(visibleRange);

            lock (_oxyPlotWrapper.OxyPlotModel.SyncRoot)
            {
                _oxyPlotWrapper.OxyPlotModel.InvalidatePlot(updateData: true);
            }

            // Only a dirty state reloads values; afterwards the selected tab's Y range is
            // reapplied and lines and subscriptions are rebuilt without clearing the plot.
            if (_isDirty)
            {
                await LoadAvailableValuesAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
                _isDirty = false;
                TrendTabInfo? selectedTabInfo = _selectedTabInfo;
                if (selectedTabInfo is not null)
                {
                    _oxyPlotWrapper.SetVerticalAxisRange(selectedTabInfo.YAxisLow, selectedTabInfo.YAxisHigh);
                }

                UpdateConfiguredTrendlinesAndSubscription(selectedTabInfo, hasTabChanged: false);
            }

            TrendStatisticTabViewModel? viewModel = SelectedStatisticTab;
            if (viewModel is not null)
            {
                await viewModel.OnResumeAsync().ConfigureAwait(false);
#pragma warning disable ConfigureAwaitChecker
                await FilterBySearchTermAsync(viewModel, TrendLineSearchTerm).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
            }

            // Plot events and Rx subjects are attached after the selected tab resumed; from here
            // on the SelectedStatisticTab setter uses the subject path.
            _oxyPlotWrapper.OnTrackerStatisticsChanged += OnTrackerStatisticsChanged;
            _oxyPlotWrapper.EnableOxyplotModelEvents(true);
            _oxyPlotWrapper.SetupReactiveSubjects();
            SetupReactiveSubjects();

            IsUserInteractionWithPlotViewEnabled = true;

            // Restores normal service thread priority and the configured timer period.
            UpdateTimerAndServiceThreadMode(isForeground: true);
        }).ConfigureAwait(false);
    }

    /// HELPER: DO NOT CALL FROM WITHIN ANYWHERE BUT A VIEWSTATE METHOD
    protected override async Task OnSuspendAsync(Bundle saveInstance)
    {
#pragma warning disable ConfigureAwaitChecker
        // Reverse of the resume: background timer period and priority first, then subjects,
        // interaction flag and view state, then suspending the selected tab and detaching plot
        // events.
        await Task.Run(async () =>
        {
            UpdateTimerAndServiceThreadMode(isForeground: false);

            DisposeReactiveSubjects();
            IsUserInteractionWithPlotViewEnabled = false;
            _isResuming = false;

            LogOnSuspend();

            SaveViewState(saveInstance);

            TrendStatisticTabViewModel? viewModel = SelectedStatisticTab;
            if (viewModel is not null)
            {
                await viewModel.OnSuspendAsync().ConfigureAwait(false);
            }

            _oxyPlotWrapper.EnableOxyplotModelEvents(false);
            _oxyPlotWrapper.OnTrackerStatisticsChanged -= OnTrackerStatisticsChanged;
            _oxyPlotWrapper.DisposeReactiveSubjects();

            // Write to the properties on config model synchronously (rather than via the config model's event handler, which can't be removed if this VM is being suspended/destroyed).
            // This prevents an issue where accessing the removed event handler can be triggered if the (relatively) un-performant OxyPlot auto-scaling runs on the OxyPlotModel after the
            // view has been changed and this VM has been suspended/destroyed. Because the TrendTabsConfigurationModel gets static (singleton) Properties from SimpleIoc,
            // this can be a problem and could cause slow performance if this VM (or its configModel) are never disposed/destroyed.
            if (_selectedTabInfo is not null)
            {
                _oxyPlotWrapper.GetVerticalAxisRange(out double min, out double max);
                _trendSystemHandle.ConfigurationModel.SaveVerticalRange(_selectedTabInfo.TabId, min, max);
            }

            // Invalidation is turned off only after the vertical range was read, then the watcher
            // handle and the collection handler are released.
            _oxyPlotWrapper.EnableInvalidate(false);
            _availableConfigurationsWatcherHandle?.SafeDispose(nameof(OnSuspendAsync));
            _availableConfigurationsWatcherHandle = null;
            if (AvailableTrendConfigurations is not null)
            {
                AvailableTrendConfigurations.CollectionChanged -= AvailableTrendConfigurations_CollectionChanged;
            }
        }).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
    }

    public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.TrendSystem;

    /// <summary>
    /// One-time setup. Collection synchronization is enabled on the UI thread before background
    /// code changes these collections. The rest runs on the thread pool: plot setup, registering as
    /// loader observer, initial ranges, selected tab info from the model, tab creation, event
    /// subscriptions and the timer. A failed tab load throws.
    /// </summary>
    public async Task OnCreateAsync()
    {
        // CollectionViewSource must be configured by UI thread (avoid cross-thread exception)
        await ExecuteOnUiThreadAsync(() =>
        {
            BindingOperations.EnableCollectionSynchronization(StatisticTabViewModels, _statisticTabViewModelsLock);
            BindingOperations.EnableCollectionSynchronization(AvailableTrendConfigurations!, _availableTrendConfigurationsLock);
        }, DispatcherPriority.Normal).ConfigureAwait(false);

#pragma warning disable ConfigureAwaitChecker
        await Task.Run(async () =>
        {
            _oxyPlotWrapper.Setup();
            _trendSystemHandle.LoaderService.SetObserver(this);

            TimeStampRange availableTimeStampRange = _trendSystemHandle.LoaderService.AvailableRange;

            _oxyPlotWrapper.UpdateHorizontalRangeBoundaries(availableTimeStampRange, _isConnection);

            TimeStampRange visibleTimeStampRange = _tabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();

            _oxyPlotWrapper.UpdateHorizontalRangeVisible(visibleTimeStampRange);

            // The model's SelectedTabId seeds _selectedTabInfo so LoadStatisticTabsAsync can
            // reselect that tab.
            int? selectedTabId = _trendSystemHandle.ConfigurationModel.SelectedTabId;
            _selectedTabInfo = selectedTabId is not null
                ? _trendSystemHandle.ConfigurationModel.GetTabInfo(selectedTabId.Value)
                : null;

            bool loadedTabs = await LoadStatisticTabsAsync().ConfigureAwait(false);
            if (!loadedTabs)
            {
                throw new Exception("Failed to load trend tabs configuration!");
            }

            // Trend model events are attached after the tabs exist and removed again in
            // OnDestroyAsync.
            _trendModel.OnDataSourceAdded += TrendModel_OnDataSourceAdded;
            _trendModel.OnDataSourceRemove += TrendModel_OnDataSourceRemove;
            _trendModel.OnAvailableValuesChanged += TrendModel_OnAvailableValuesChanged;

            SubscribeToTabConfigurationModelEvents(subscribe: true);

            // The timer does only do two things:
            // 1. Update available range in case of Intervall X trends and request data
            // 2. Auto pan ahead in case of Intervall X trends

            _oxyPlotWrapper.OnVisibleRangeStatisticsChanged += OnVisibleRangeStatisticsChanged;
            _oxyPlotWrapper.OnVisiblePlotRangeChanged += OnVisiblePlotRangeChanged;

            // Due time zero fires the first tick at once; later ticks follow RefreshInterval. A
            // false result from Change is logged as fatal.
            _autoPanAndDataRequestTimer = new Timer(AutoPanAndDataRequestTimerOnElapsed);
            bool timerStarted = _autoPanAndDataRequestTimer.Change(TimeSpan.Zero, _trendSystemHandle.RefreshInterval);

            if (!timerStarted)
            {
                Logger.Fatal("Failed to start auto pan and request timer.");
            }
        }).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
    }

    /// <summary>
    /// Teardown, skipped when already disposed. Events and the loader observer are detached and
    /// loading is cancelled before the tabs are suspended and destroyed, so callbacks stop reaching
    /// this view first. Dispose and clearing the list follow, and the connection time handler is
    /// removed last.
    /// </summary>
    public async Task OnDestroyAsync()
    {
#pragma warning disable ConfigureAwaitChecker
        await Task.Run(async () =>
        {
            if (_isDisposed)
            {
                return;
            }

            SubscribeToTabConfigurationModelEvents(subscribe: false);

            _oxyPlotWrapper.OnVisibleRangeStatisticsChanged -= OnVisibleRangeStatisticsChanged;
            _oxyPlotWrapper.OnVisiblePlotRangeChanged -= OnVisiblePlotRangeChanged;

            _trendSystemHandle.LoaderService.SetObserver(null);

            try
            {
                _cancellationTokenSource?.Cancel(); // interrupt the process
            }
            catch (ObjectDisposedException e)
            {
                Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(OnDestroyAsync)}] Cancellation token disposed.", e);
            }
            catch (AggregateException e)
            {
                Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(OnDestroyAsync)}] Aggregate exception.", e);
            }

            _trendModel.OnDataSourceAdded -= TrendModel_OnDataSourceAdded;
            _trendModel.OnDataSourceRemove -= TrendModel_OnDataSourceRemove;
            _trendModel.OnAvailableValuesChanged -= TrendModel_OnAvailableValuesChanged;

            // Snapshot under the lock; tabs are destroyed from the copy without holding the lock
            // across awaits.
            List<TrendStatisticTabViewModel> viewModelsToDestroy;

            lock (_statisticTabViewModelsLock)
            {
                viewModelsToDestroy = StatisticTabViewModels.ToList();
            }


            Task? task = SelectedStatisticTab?.OnSuspendAsync();
            if (task is not null)
            {
                await task.ConfigureAwait(false);
            }

            foreach (TrendStatisticTabViewModel viewModel in viewModelsToDestroy)
            {
                await viewModel.OnDestroyAsync().ConfigureAwait(false);
            }

            Dispose();
            StatisticTabViewModels.Clear();

            // The connection is looked up again because the constructor did not keep it; a missing
            // connection is skipped.
            if (TabSourceInfo is LiveDataSourceInfo liveDataSource)
            {
                IBoilerConnection? connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                    .GetConnection(liveDataSource.SourceId);

                if (connection is not null)
                {
                    connection.OnTimeChanged -= UpdateTimeDifference;
                }
            }
        }).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
    }

    /// <summary>
    /// Repeated calls return because the flag is set first. Stops and disposes the timer, cancels
    /// and disposes the token source, disposes both sets of reactive subjects, the selected tab and
    /// the plot wrapper, and releases the watcher handle. ObjectDisposedException from parts
    /// already torn down is swallowed.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        try
        {
            _autoPanAndDataRequestTimer?.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            _autoPanAndDataRequestTimer?.Dispose();
        }
        catch (ObjectDisposedException) { }

        try
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
        }
        catch (ObjectDisposedException) { }
        catch (AggregateException e)
        {
            Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(Dispose)}] Cancellation token dispose.", e);
        }

        DisposeReactiveSubjects();
        _oxyPlotWrapper.DisposeReactiveSubjects();

        try
        {
            _backingFieldSelectedStatisticTab?.Dispose();
            _backingFieldSelectedStatisticTab = null;
        }
        catch (ObjectDisposedException) { }


        try
        {
            _oxyPlotWrapper?.Dispose();
        }
        catch (ObjectDisposedException) { }

        _availableConfigurationsWatcherHandle?.SafeDispose(nameof(Dispose));
        _availableConfigurationsWatcherHandle = null;
    }

    /// <summary>
    /// Existing subjects and subscriptions are disposed before new ones are made, so repeated
    /// resumes do not stack subscriptions. The selection subject feeds
    /// OnSelectedStatisticTabChanged through a Latest(1) stage; the range subject is sampled every
    /// REQUEST_DATA_ON_VISIBLE_RANGE_CHANGED_SAMPLE_INTERVAL on the task pool before data is
    /// requested. Errors are logged only.
    /// </summary>
    private void SetupReactiveSubjects()
    {
        if (_onSelectedStatisticTabChangedSubject is not null || _onSelectedStatisticTabChangedSubscription is not null)
        {
            _onSelectedStatisticTabChangedSubject?.SafeDispose(nameof(SetupReactiveSubjects));
            _onSelectedStatisticTabChangedSubscription?.SafeDispose(nameof(SetupReactiveSubjects));
        }

        _onSelectedStatisticTabChangedSubject = new Subject<SelectedTabChangeInfo>();
        _onSelectedStatisticTabChangedSubscription = _onSelectedStatisticTabChangedSubject
            .Latest(1)
            .SubscribeOn(Scheduler.Default)
            .Subscribe(
                OnSelectedStatisticTabChanged,
                (Exception ex) => Logger.Error($"[{nameof(OnSelectedStatisticTabChanged)}] onError ", ex)
            );

        if (_requestDataVisibleRangeChangedSubject is not null || _requestDataVisibleRangeChangedSubscription is not null)
        {
            _requestDataVisibleRangeChangedSubscription?.SafeDispose(nameof(SetupReactiveSubjects));
            _requestDataVisibleRangeChangedSubject?.SafeDispose(nameof(SetupReactiveSubjects));
        }

        _requestDataVisibleRangeChangedSubject = new Subject<Unit>();
        _requestDataVisibleRangeChangedSubscription = _requestDataVisibleRangeChangedSubject?
            .Sample(REQUEST_DATA_ON_VISIBLE_RANGE_CHANGED_SAMPLE_INTERVAL)
            .SubscribeOn(TaskPoolScheduler.Default)
            .ObserveOn(TaskPoolScheduler.Default)
            .Latest(1)
            .Subscribe(
                RequestTrendDataOnVisiblePlotRangeChanged,
                (Exception ex) => Logger.Error($"_requestDataVisibleRangeChangedSubject", ex));
    }

    /// <summary>
    /// Disposes subscriptions before their subjects and nulls all four fields; the null selection
    /// subject makes the SelectedStatisticTab setter use its direct path.
    /// </summary>
    private void DisposeReactiveSubjects()
    {
        _onSelectedStatisticTabChangedSubscription?.SafeDispose(nameof(DisposeReactiveSubjects));
        _onSelectedStatisticTabChangedSubscription = null;
        _onSelectedStatisticTabChangedSubject?.SafeDispose(nameof(DisposeReactiveSubjects));
        _onSelectedStatisticTabChangedSubject = null;

        _requestDataVisibleRangeChangedSubscription?.SafeDispose(nameof(DisposeReactiveSubjects));
        _requestDataVisibleRangeChangedSubscription = null;
        _requestDataVisibleRangeChangedSubject?.SafeDispose(nameof(DisposeReactiveSubjects));
        _requestDataVisibleRangeChangedSubject = null;
    }

    /// <summary>
    /// A missing key restores false; any error is logged and the current value kept.
    /// </summary>
    private void RestoreViewState(IReadOnlyBundle savedInstance)
    {
        try
        {
            IsTrendlinesPanelCollapsed = savedInstance.GetBool(BUNDLE_KEY_TREND_LINES_PANEL_COLLAPSED, false);
        }
        catch (Exception e)
        {
            Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(RestoreViewState)}] Failed to restore view state.", e);
        }
    }

    private void SaveViewState(Bundle saveInstance)
    {
        try
        {
            saveInstance.PutBool(BUNDLE_KEY_TREND_LINES_PANEL_COLLAPSED, IsTrendlinesPanelCollapsed);
        }
        catch (Exception e)
        {
            Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(SaveViewState)}] Failed to save view state.", e);
        }
    }

    /// <summary>
    /// Export defaults: mode from the bundle (SelectedTrendLines when never chosen), last used
    /// interval from settings, empty file paths and the plot's visible range. For imported sources
    /// the checksum state carries over: no header or unchecked gives None, invalid gives
    /// AppendInvalid, and any other result keeps the default.
    /// </summary>
    private ExportSettings GetExportSettings()
    {
        ITrendSystemSettings tsSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.TrendSystemSettings;

        var settings = new ExportSettings
        {
            Mode = (ExportSettings.ExportMode)_savedInstance.GetInt(BUNDLE_KEY_TREND_USER_EXPORT_MODE, (int)ExportSettings.ExportMode.SelectedTrendLines),
            ExportInterval = tsSettings.LastUsedExportInterval,
            FilePaths = new Dictionary<string, string>(),
            ExportRange = _oxyPlotWrapper.GetVisibleHorizontalRange()
        };

        if (TabSourceInfo is ImportedDataSourceInfo importedDataSourceInfo)
        {
            // Copy the checksum state of the source file
            if (importedDataSourceInfo.FileHeader == null || importedDataSourceInfo.FileHeader.FileValidationResult == FileValidationResult.Unchecked)
            {
                settings.ChecksumMode = ChecksummingCsvExporter.ChecksumMode.None;
            }
            else if (importedDataSourceInfo.FileHeader.FileValidationResult == FileValidationResult.Invalid)
            {
                settings.ChecksumMode = ChecksummingCsvExporter.ChecksumMode.AppendInvalid;
            }
        }

        return settings;
    }

    /* Loaded available values must be available, otherwise this call does not add anything. */
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void UpdateConfiguredTrendlinesAndSubscription(TrendTabInfo? tabInfo, bool hasTabChanged)
    {
        // Calls are serialized by MethodImplOptions.Synchronized, which locks this instance, so
        // rebuilds from events, tab changes and resume run one after another; after disposal
        // nothing is done.
        if (_isDisposed)
        {
            return;
        }

        // On tab change or with no tab the loader observer is detached first; with no tab the plot
        // is cleared and the observer stays detached.
        if (hasTabChanged || tabInfo is null)
        {
            // Fixes a bug where data was played lowing on the client while trends were paused
            // (caused by the loader service setting subscriptions before loading in any data and running into a timing issue).
            _trendSystemHandle.LoaderService.SetObserver(null);
        }

        if (tabInfo is null)
        {
            _oxyPlotWrapper.ClearOxyPlotModel();
            return;
        }

        if (hasTabChanged)
        {
            _oxyPlotWrapper.ClearOxyPlotModel();
        }

        // Lines to show are the loaded trend lines that have a user-visible configuration in this
        // tab.
        List<(ITrendLine trendLine, TrendLineConfiguration ownersConfiguration)> configInfo = GetValueConfigurationsOfInterest(tabInfo).ToList();
        IImmutableDictionary<string, IReadOnlyList<string>>? valueIds = null;

        // When trend tab changes, subscriptions are started again
        if (!hasTabChanged)
        {
            // Same tab: current subscriptions are compared with the lines to show and value ids no
            // longer needed are unsubscribed per source. Example: subscribed A:[v1, v2] with
            // configured A:[v2, v3] unsubscribes A:[v1].
            valueIds = _trendSystemHandle.LoaderService.GetCurrentSubscription();

            foreach ((string sourceId, IReadOnlyList<string> valueIdsOfConfig) in valueIds)
            {
                IEnumerable<string> valuesOfConfig = configInfo
                    .Where(x => x.trendLine.SourceId.Equals(sourceId, StringComparison.Ordinal))
                    .Select(x => x.trendLine.ValueId);
                List<string> valueIdsToUnsubscribe = valueIdsOfConfig.Except(valuesOfConfig).ToList();

                if (valueIdsToUnsubscribe.Count == 0)
                {
                    continue;
                }

                var info = new TrendSubscriptionChangeInfo(
                    sourceId,
                    TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe,
                    valueIdsToUnsubscribe);

                _trendSystemHandle.LoaderService.UpdateSubscription(info);
            } // End: foreach
        } // End: if

        // With the same tab, existing plot lines are reused; after a tab change all lines are
        // built fresh on the cleared plot.
        _oxyPlotWrapper.ReplaceConfiguredTrendLines(configInfo, doReuseExisting: !hasTabChanged);

        if (hasTabChanged)
        {
            // The observer is reattached only after the new lines exist.
            _trendSystemHandle.LoaderService.SetObserver(this);
        }

        IEnumerable<IGrouping<string, (ITrendLine trendLine, TrendLineConfiguration ownersConfiguration)>> lineGroups = configInfo.GroupBy(x => x.trendLine.SourceId);
        foreach (var group in lineGroups)
        {
            string sourceId = group.Key;
            List<string> valueIdsOfGroup;

            if (hasTabChanged)
            {
                valueIdsOfGroup = group.Select(x => x.trendLine.ValueId).ToList();
            }
            else
            {
                // Uses the subscription snapshot taken before unsubscribing, so ids already
                // subscribed are skipped. Continuing the example, A:[v2, v3] minus [v1, v2]
                // subscribes only v3; after a tab change every value id of the group is
                // subscribed.
                if (!valueIds!.TryGetValue(sourceId, out IReadOnlyList<string>? currentIds))
                {
                    currentIds = new List<string>(0);
                }

                // Do not subscribe to trend line value ids, that already are subscribed.
                valueIdsOfGroup = group
                    .Select(x => x.trendLine.ValueId)
                    .Except(currentIds)
                    .ToList();
            }

            // Request was already made in update above
            if (valueIdsOfGroup.Count == 0)
            {
                continue;
            }

            var info = new TrendSubscriptionChangeInfo(
                sourceId,
                TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe,
                valueIdsOfGroup);

            _trendSystemHandle.LoaderService.UpdateSubscription(info);
        }
    }

    /// <summary>
    /// Collects loaded trend lines keyed as "sourceId:valueId", limited to the primary source
    /// unless the tab has multi-source enabled, then keeps the tab's user-visible line
    /// configurations whose CombinedId matches a key. Example: source "P" with value "7" gives the
    /// key "P:7". Throws for a null tab info.
    /// </summary>
    private IEnumerable<(ITrendLine trendLine, TrendLineConfiguration ownersConfiguration)> GetValueConfigurationsOfInterest(TrendTabInfo tabInfo)
    {
        if (tabInfo is null)
        {
            throw new ArgumentNullException(nameof(tabInfo));
        }

        TrendTabsConfigurationModel configModel = _trendSystemHandle.ConfigurationModel;
        var allSourceIds = new HashSet<string>();
        var trendLines = new Dictionary<string, ITrendLine>();

        lock (_componentsTrendLinesPerSourceLock)
        {
            foreach ((string? sourceId, IReadOnlyDictionary<string, ITrendLine>? idLinePairs) in _trendlinesPerSource)
            {
                if (!tabInfo.IsMultiSourceEnabled && sourceId != configModel.PrimarySourceId)
                {
                    continue;
                }

                allSourceIds.Add(sourceId);

                string prefix = sourceId + ":";

                foreach (ITrendLine trendLine in idLinePairs.Values)
                {
                    string combinedId = prefix + trendLine.ValueId;
                    trendLines[combinedId] = trendLine;
                }
            }
        }

        IEnumerable<(ITrendLine trendLine, TrendLineConfiguration ownersConfiguration)> result =
            configModel.GetLineConfigurations(tabInfo.TabId, allSourceIds, userVisibleOnly: true)
                .Where(config => trendLines.ContainsKey(config.CombinedId))
                .Select(config => ((trendLines[config.CombinedId], config)));

        return result.ToList(); // Enumerate instantly to avoid side effects.
    }

    /// <summary>
    /// Finds the trend line of a configuration by source id and value id in the loaded
    /// dictionaries; null for a null configuration or when either lookup fails.
    /// </summary>
    private ITrendLine? GetTrendLineInfo(TrendLineConfiguration associatedConfiguration)
    {
        if (associatedConfiguration is null)
        {
            return null;
        }

        string sourceId = associatedConfiguration.SourceId;
        string trendLineId = associatedConfiguration.ValueId;

        lock (_componentsTrendLinesPerSourceLock)
        {
            if (_trendlinesPerSource.TryGetValue(sourceId, out IReadOnlyDictionary<string, ITrendLine>? trendLinesOfSource) &&
                trendLinesOfSource.TryGetValue(trendLineId, out ITrendLine? trendLineInfo))
            {
                return trendLineInfo;
            }
        }

        return null;
    }

    /// <summary>
    /// Rebuilds all tab view models from the model's tab infos. The list is replaced in one step
    /// under the lock, old tabs are suspended and destroyed, new ones created, and the tab matching
    /// _selectedTabInfo, or else the first one, is selected. Returns false only when the model or
    /// its tab list is null; no tabs still counts as success.
    /// </summary>
    private async Task<bool> LoadStatisticTabsAsync()
    {
        Logger.Debug($"{nameof(LoadStatisticTabsAsync)}");

        if (_trendSystemHandle.ConfigurationModel is null)
        {
            Logger.Error($"Trend tab configuration model was null.");
            return false;
        }

        IEnumerable<TrendTabInfo>? availableTabs = _trendSystemHandle.ConfigurationModel.GetTabInfos();
        if (availableTabs is null)
        {
            Logger.Error("Failed to fetch trend tab configurations.");
            return false;
        }

        List<TrendStatisticTabViewModel> viewModels = availableTabs
            .Select(tabConfig => new TrendStatisticTabViewModel(
                    new TrendTabArguments(
                        tabConfig.TabId,
                        _oxyPlotWrapper,
                        _trendSystemHandle.ConfigurationModel,
                        _trendSystemHandle.LoaderService,
                        _savedInstance,
                        IsMultiSourceModeAvailable),
                    NavigationController,
                    BusyController))
            .ToList();

        List<TrendStatisticTabViewModel> oldTabViewModels;
        lock (_statisticTabViewModelsLock)
        {
            oldTabViewModels = StatisticTabViewModels.ToList();
            StatisticTabViewModels.ReplaceRange(viewModels);
        }

        foreach (TrendStatisticTabViewModel tmpVm in oldTabViewModels)
        {
#pragma warning disable ConfigureAwaitChecker
            await tmpVm.OnSuspendAsync().ConfigureAwait(false);
            await tmpVm.OnDestroyAsync().ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
        }

        foreach (TrendStatisticTabViewModel viewModel in viewModels)
        {
#pragma warning disable ConfigureAwaitChecker
            await viewModel.OnCreateAsync().ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
        }

        TrendTabInfo? selectedTabConfiguration = _selectedTabInfo;

        var selectedViewModel = viewModels
            .FirstOrDefault(x => x.TabId == selectedTabConfiguration?.TabId);

        SelectedStatisticTab = selectedViewModel ?? viewModels.FirstOrDefault();
        if (SelectedStatisticTab is null)
        {
            Logger.Warn($"{nameof(LoadStatisticTabsAsync)}: Selected statistic tab was null!");
        }

        return true;
    }

    /// Do not call outside of  onNext: 
    private void OnSelectedStatisticTabChanged(SelectedTabChangeInfo changes)
    {
        // Handles selection changes from the subject. Saves the old tab's Y range on the pool,
        // refreshes _selectedTabInfo and the model's SelectedTabId, then suspends the old tab and
        // resumes the new one in parallel while plot events are off. Lines and subscriptions are
        // rebuilt for the new tab. Any exception goes to HandleErrorAsync.
        TrendStatisticTabViewModel? newSelectedTab;
        try
        {
            TrendStatisticTabViewModel? previouslySelectedTab = changes.OldSelectedTabViewModel;
            newSelectedTab = changes.NewSelectedTabViewModel;

            if (previouslySelectedTab == newSelectedTab)
            {
                return;
            }

            Logger.Debug(_trendSystemHandle.PrimarySourceId + ": " + nameof(OnSelectedStatisticTabChanged) + " -> " + newSelectedTab?.TabName);

            if (previouslySelectedTab != null)
            {
                // Read now, before the new tab's Y range is applied below, so the saved range
                // belongs to the old tab.
                _oxyPlotWrapper.GetVerticalAxisRange(out double min, out double max);
                int oldTabId = previouslySelectedTab.TabId;
                Task.Run(() => _trendSystemHandle.ConfigurationModel.SaveVerticalRange(oldTabId, min, max)).FireAndForgetSafeAsync(this);
            }

            int? selectedTabId = newSelectedTab?.TabId;
            _selectedTabInfo = selectedTabId is not null
                ? _trendSystemHandle.ConfigurationModel.GetTabInfo(selectedTabId.Value)
                : null;

            if (_trendSystemHandle?.ConfigurationModel is not null)
            {
                _trendSystemHandle.ConfigurationModel.SelectedTabId = _selectedTabInfo?.TabId;
            }

            Task oldTabSuspendTask = previouslySelectedTab?.OnSuspendAsync() ?? Task.CompletedTask;

            _oxyPlotWrapper.EnableOxyplotModelEvents(false);

            if (_selectedTabInfo is not null)
            {
                _oxyPlotWrapper.SetVerticalAxisRange(_selectedTabInfo.YAxisLow, _selectedTabInfo.YAxisHigh);
            }

            Task newTabResumeTask = Task.CompletedTask;
            if (newSelectedTab is not null)
            {
                newTabResumeTask = Task.Run(async () =>
                {
                    await newSelectedTab.OnResumeAsync().ConfigureAwait(false);

#pragma warning disable ConfigureAwaitChecker
                    await FilterBySearchTermAsync(newSelectedTab, TrendLineSearchTerm).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
                });
            }

            UpdateConfiguredTrendlinesAndSubscription(_selectedTabInfo, hasTabChanged: true);

            // Blocking wait, so plot events are re-enabled only after both tabs finished
            // switching.
            Task.WhenAll(oldTabSuspendTask, newTabResumeTask).GetAwaiter().GetResult();

            _oxyPlotWrapper.EnableOxyplotModelEvents(true);
        }
        catch (Exception ex)
        {
            HandleErrorAsync(ex).FireAndForgetSafeAsync(this);
        }
    }

    /// <summary>
    /// Timer tick. While the user interacts, only the boundaries are refreshed and data for the
    /// plot's current range is requested, without moving the view. Otherwise the configured range
    /// is shown and requested; both configured and available range must be non-null.
    /// </summary>
    private void AutoPanAndDataRequestTimerOnElapsed(object? _)
    {
        if (_isDisposed)
        {
            return;
        }

        if (IsUserInteractingWithPlotView)
        {
            TimeStampRange availableRange = _trendSystemHandle.LoaderService.AvailableRange;
            if (availableRange == TimeStampRange.NULL_RANGE)
            {
                return;
            }

            _oxyPlotWrapper.UpdateHorizontalRangeBoundaries(availableRange, _isConnection);
            _trendSystemHandle.LoaderService.RequestData(_oxyPlotWrapper.GetVisibleHorizontalRange());

            return;
        }

        TimeStampRange visibleTimeStampRange = _tabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();
        if (visibleTimeStampRange == TimeStampRange.NULL_RANGE)
        {
            return;
        }

        TimeStampRange availableTimeStampRange = _trendSystemHandle.LoaderService.AvailableRange;
        if (availableTimeStampRange == TimeStampRange.NULL_RANGE)
        {
            return;
        }

        // Imported files only: while playing, a visible end at or past the end of available data
        // pauses the loader.
        if (!_isConnection && IsTrendResuming && (visibleTimeStampRange.End >= availableTimeStampRange.End))
        {
            Logger.Debug($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(AutoPanAndDataRequestTimerOnElapsed)}] End of imported file reached. Pausing trend.");
            visibleTimeStampRange.Add(availableTimeStampRange.End.Subtract(visibleTimeStampRange.End));
            _trendSystemHandle.LoaderService.Pause();
        }

        _oxyPlotWrapper.UpdateHorizontalRangeBoundaries(availableTimeStampRange, _isConnection);
        _oxyPlotWrapper.UpdateHorizontalRangeVisible(visibleTimeStampRange);

        _trendSystemHandle.LoaderService.RequestData(visibleTimeStampRange);
    }

    /// <summary>
    /// Dialog values are seconds: an UpdateInterval of 2 gives a 2 s timer period with an immediate
    /// first tick, and RequestInterval is passed to the trend model.
    /// </summary>
    private void HandleUpdateIntervalChange(IntervalConfigurationDialogViewModel intervalConfigurationDialog)
    {
        var newRefreshInterval = TimeSpan.FromSeconds(intervalConfigurationDialog.UpdateInterval);
        _trendSystemHandle.RefreshInterval = newRefreshInterval;
        _autoPanAndDataRequestTimer?.Change(System.TimeSpan.Zero, newRefreshInterval);

        var newRequestInterval = TimeSpan.FromSeconds(intervalConfigurationDialog.RequestInterval);
        _trendModel.RequestInterval = newRequestInterval;
    }

    /// <summary>
    /// Forwards tracker statistics to the selected tab, or resets them when the tracker has none.
    /// </summary>
    private void OnTrackerStatisticsChanged(object? sender, TrackerStatisticsChangedEventArgs eventArgs)
    {
        if (eventArgs.TrackerStatisticsAvailable)
        {
            SelectedStatisticTab?.SetStatisticsForTrackerPosition(eventArgs.Statistics);
        }
        else
        {
            SelectedStatisticTab?.ResetStatisticsForTrackerPosition();
        }
    }

    /// <summary>
    /// Updates without overall statistics are skipped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateOverallStatistics(TrendDataEventArgs eventArgs)
    {
        if (eventArgs?.OverallStatistics is null || eventArgs.OverallStatistics.Count == 0)
        {
            return;
        }

        SelectedStatisticTab?.UpdateStatistics(eventArgs);
    }

    /// <summary>
    /// Visible-range statistics are forwarded only when at least one average exists.
    /// </summary>
    private void OnVisibleRangeStatisticsChanged(object? sender, VisibleRangeStatisticsChangedEventArgs eventArgs)
    {
        if (eventArgs is null || eventArgs.VisibleAverage.Count == 0)
        {
            return;
        }

        SelectedStatisticTab?.UpdateStatistics(eventArgs);
    }

    /// <summary>
    /// Only user-driven range changes count: the new range becomes the configuration's current
    /// range and a tick is pushed into the sampled subject, so rapid panning yields one request per
    /// sample interval.
    /// </summary>
    private void OnVisiblePlotRangeChanged(object? sender, VisiblePlotRangeChangedEventArgs e)
    {
        if (!IsUserInteractingWithPlotView)
        {
            return;
        }
        TimeStampRange newVisibleRange = e.VisiblePlotRange;

        if (newVisibleRange == TimeStampRange.NULL_RANGE)
        {
            return;
        }

        _tabsConfigurationModel.HorizontalRangeConfig.OverrideCurrentRange(newVisibleRange);

        try
        {
            _requestDataVisibleRangeChangedSubject?.OnNext(Unit.Default);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(OnVisiblePlotRangeChanged)}] {ex.Message}");
        }
    }

    /// <summary>
    /// The range is read when the sample fires, so the latest view is requested rather than the one
    /// from the first event.
    /// </summary>
    private void RequestTrendDataOnVisiblePlotRangeChanged(Unit obj)
    {
        var range = _oxyPlotWrapper.GetVisibleHorizontalRange();
        _trendSystemHandle.LoaderService.RequestData(range);
    }

    /// <summary>
    /// Export source candidates are all imported or all live sources, with this tab's source moved
    /// to index 0. Other sources stay only when their constant id is among the source ids of the
    /// lines the selected tab shows; _selectedTabInfo is refreshed from the model first so the
    /// check uses current tab settings.
    /// </summary>
    private IReadOnlyList<AbstractDataSourceInfo> GetExportSources()
    {
        IDataSourceManager dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
        var sources = new List<AbstractDataSourceInfo>(
            !_isConnection
                ? dataSourceManager.GetImportedDataSourceInfos()
                : dataSourceManager.GetLiveDataSourceInfos());

        // The tab's own source is expected to be in the list.
        AbstractDataSourceInfo primarySourceEntry = sources.Find(x => x.SourceId.Equals(TabSourceInfo.SourceId, StringComparison.Ordinal))!;
        sources.Remove(primarySourceEntry);
        sources.Insert(0, primarySourceEntry);

        if (_selectedTabInfo is not null)
        {
            _selectedTabInfo = _tabsConfigurationModel.GetTabInfo(_selectedTabInfo.TabId);
        }

        TrendTabInfo? tabInfo = _selectedTabInfo;
        List<string> allSelectedSourceIds = tabInfo is null
             ? new List<string>(0)
             : GetValueConfigurationsOfInterest(tabInfo)
                .Select(x => x.trendLine.SourceId)
                .Distinct()
                .ToList();

        // Remove any other sources in case there will only be one used, selected source configurations will be included in trend request
        sources.RemoveAll(x =>
        {
            if (x == primarySourceEntry)
            {
                return false;
            }

            string? constantSourceId = _trendModel.GetConstantSourceId(x.SourceId);
            if (string.IsNullOrWhiteSpace(constantSourceId))
            {
                return true;
            }
            return !allSelectedSourceIds.Contains(constantSourceId);
        });

        return sources;
    }

    /// <summary>
    /// Imported sources already carry their header; others fetch it through the protocol metadata
    /// helper without forcing a reload.
    /// </summary>
    private async Task<FileHeader?> GetFileHeaderInformationAsync()
    {
        if (TabSourceInfo is ImportedDataSourceInfo importedDataSourceInfo)
        {
            return importedDataSourceInfo.FileHeader;
        }

#pragma warning disable ConfigureAwaitChecker
        return await ProtocolMetaDataHelper.GetFileHeaderAsync(TabSourceInfo.SourceId, FileType.TrendRecording, forceReload: false).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
    }

    /// <summary>
    /// Runs the export with progress shown through a background task handle. An exception becomes a
    /// failed ExportResult; a failure shows a dialog with Error severity for Unknown codes and
    /// Warning for others. The handle is disposed in every case.
    /// </summary>
    private async Task ExportTrendAsync(ExportSettings settings)
    {
        var backgroundTaskHandle = new BackgroundTaskProgressHandle();

        ViewLocalizationManager viewLoc = ViewLocalizationManager.Instance;

        try
        {
            SimpleIoc.Default.GetInstance<IBackgroundTaskProgressReporter>().ObserveHandle(backgroundTaskHandle);
            backgroundTaskHandle.SetIsRunning(new Notification(viewLoc.NOTIFY_EXPORT_STARTED, "", Notification.Type.Snackbar));


            ExportResult result;

            try
            {
#pragma warning disable ConfigureAwaitChecker
                result = await _trendModel.ExportTrendAsync(
                    settings,
                    _trendSystemHandle.ConfigurationModel,
                    backgroundTaskHandle.OnProgressUpdateReceived).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
            }
            catch (Exception e)
            {
                result = ExportResult.FromException(e);
            }

            if (result.WasSuccessful)
            {
                backgroundTaskHandle.SetIsFinished(new Notification(viewLoc.NOTIFY_EXPORT_FINISHED, "", Notification.Type.Snackbar));
            }
            else
            {
                backgroundTaskHandle.SetIsFailed(new Notification(
                    viewLoc.TXT_DIAG_EXPORT_ERR_TITLE,
                    ViewLocalizationManager.Instance.GetLocalizedErrorMessage(result.ResultCode),
                    Notification.Type.Dialog,
                    result.ResultCode == ExportResultCode.Unknown ? Severity.Error : Severity.Warning));
            }
        }
        finally
        {
            backgroundTaskHandle.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds components and trend lines for every available source of the tab's source type,
    /// keyed by constant source id; sources without one are skipped. Both dictionaries are built
    /// aside, swapped under one lock, then passed to each tab. Cancellation is checked per source
    /// and, like a disposed token source, ends the load quietly; the loading flag is cleared in
    /// every case.
    /// </summary>
    private async Task LoadAvailableValuesAsync(CancellationToken cancellationToken)
    {
        try
        {
            IsLoadingAvailableValues = true;

            DataSourceType sourceType = TabSourceInfo.SourceType;
            List<AbstractDataSourceInfo> applicableDataSourceInfos = _trendModel.AvailableSources
                .Where(x => x.SourceType == sourceType)
                .ToList();

            var componentsResult = new Dictionary<string, IReadOnlyList<Component>>(applicableDataSourceInfos.Count);
            var trendlinesResult = new Dictionary<string, IReadOnlyDictionary<string, ITrendLine>>(applicableDataSourceInfos.Count);

            foreach (AbstractDataSourceInfo dataSourceInfo in applicableDataSourceInfos)
            {
                string fileOrLiveSourceId = dataSourceInfo.SourceId;

                string? constantSourceId = _trendModel.GetConstantSourceId(fileOrLiveSourceId);
                if (string.IsNullOrWhiteSpace(constantSourceId))
                {
                    Logger.Warn("Did not find mapped constant ID for trend data source.");
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();
                IReadOnlyList<Component> componentsOfSource = _trendModel.GetComponents(
                    constantSourceId,
                    TrendLineFilter.OnlyVisible);

                componentsResult.Add(constantSourceId, componentsOfSource);

                Dictionary<string, ITrendLine> trendLinesMap = GetTrendLinesMapFromComponents(componentsOfSource);
                trendlinesResult.Add(constantSourceId, trendLinesMap);
            }

            lock (_componentsTrendLinesPerSourceLock)
            {
                _componentsPerSource = componentsResult;
                _trendlinesPerSource = trendlinesResult;
            }

            List<TrendStatisticTabViewModel> tabVms;
            lock (_statisticTabViewModelsLock)
            {
                tabVms = StatisticTabViewModels.ToList();
            }

            foreach (TrendStatisticTabViewModel tabVm in tabVms)
            {
#pragma warning disable ConfigureAwaitChecker
                // Tabs are updated from a snapshot, so the lock is not held across awaits.
                await tabVm.UpdateAvailableValuesAsync(componentsResult, cancellationToken).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
            }
        }
        catch (ObjectDisposedException)
        {
            // _cancellationTokenSource.Token property can throw this exception
        }
        catch (OperationCanceledException)
        {
            // In case the cancellation token throws
        }
        finally
        {
            IsLoadingAvailableValues = false;
        }
    }

    /// <summary>
    /// Flattens every component's submenus into value descriptors and maps value id to trend line.
    /// Other descriptor types are logged and skipped, entries without a trend line are ignored, and
    /// a repeated value id keeps the last trend line seen.
    /// </summary>
    private Dictionary<string, ITrendLine> GetTrendLinesMapFromComponents(IReadOnlyList<Component> components)
    {
        var trendDescriptorsPerValueId = new Dictionary<string, ITrendLine>();

        IEnumerable<IValueDescriptor> descriptors = components
            .SelectMany(x => x.SubMenus)
            .SelectMany(x => x.Flatten());

        foreach (IValueDescriptor valueDescriptor in descriptors)
        {
            if (valueDescriptor is not ValueDescriptorTrendLinePair trendDescriptor)
            {
                Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(LoadAvailableValuesAsync)}] Unexpected type '{valueDescriptor?.GetType().Name}'");
                continue;
            }

            if (trendDescriptor?.Trendline is not null)
            {
                trendDescriptorsPerValueId[trendDescriptor.Trendline.ValueId] = trendDescriptor.Trendline;
            }
        }

        trendDescriptorsPerValueId.TrimExcess();
        return trendDescriptorsPerValueId;
    }

    /// <summary>
    /// Marks values dirty; they load now only while resumed or when forced, otherwise on the next
    /// OnResumeAsync. The flag is checked again inside the task, so if another load cleared it in
    /// between, this one returns.
    /// </summary>
    private async Task TriggerReloadOfAvailableValuesAsync(bool doForce = false)
    {
        _isDirty = true;
        if (_isResuming || doForce)
        {
#pragma warning disable ConfigureAwaitChecker
            await Task.Run(async () =>
            {
                CancellationToken token;
                try
                {
                    token = _cancellationTokenSource.Token;
                }
                catch (ObjectDisposedException)
                {
                    // Cancellation token source got disposed.
                    token = CancellationToken.None;
                }

#pragma warning disable ConfigureAwaitChecker
                if (_isDisposed || !_isDirty || token.IsCancellationRequested)
                {
                    return;
                }
#pragma warning restore ConfigureAwaitChecker

                await LoadAvailableValuesAsync(token).ConfigureAwait(false);
                _isDirty = false;
            }).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
        }
    }

    /// <summary>
    /// Source removed: only events for this tab's source type count. Multi-source availability is
    /// updated; while resumed with a multi-source tab, values are reloaded and lines rebuilt,
    /// otherwise only the reload is triggered.
    /// </summary>
    private void TrendModel_OnDataSourceRemove(object? sender, DataSourceRemoveEventArgs e)
    {
        if (_isDisposed)
        {
            return;
        }

        DataSourceType tabType = TabSourceInfo.SourceType;
        if (e?.SourceInfo is null || tabType != e.SourceInfo.SourceType)
        {
            return;
        }

        UpdateIsMultiSourceModeAvailable(tabType);

        TrendTabInfo? tabConfig = _selectedTabInfo;
        if (_isResuming && tabConfig?.IsMultiSourceEnabled == true)
        {
            Task.Run(async () =>
            {
#pragma warning disable ConfigureAwaitChecker
                await TriggerReloadOfAvailableValuesAsync().ConfigureAwait(true);
#pragma warning restore ConfigureAwaitChecker

                tabConfig = _selectedTabInfo;
                // State is read again after the await, since the selected tab or the lifecycle may
                // have changed meanwhile.
                if (_isDisposed || !_isResuming || tabConfig?.IsMultiSourceEnabled != true)
                {
                    return;
                }

                UpdateConfiguredTrendlinesAndSubscription(tabConfig, hasTabChanged: false);
            }).FireAndForgetSafeAsync(this);
        }
        else
        {
            TriggerReloadOfAvailableValuesAsync().FireAndForgetSafeAsync(this);
        }
    }

    // Consider sampling a lot of events for even more performance reliability
    // TrendSystemSubContentViewModel will listen and reload available values
    private void TrendModel_OnAvailableValuesChanged(object? sender, AvailableValuesChangedEventArgs args)
    {
        // Reloads values for same-type sources and, while resumed, rebuilds lines for the selected
        // tab whatever its multi-source setting; a null tab clears the plot.
        if (_isDisposed)
        {
            return;
        }

        DataSourceType tabType = TabSourceInfo.SourceType;
        if (args?.SourceInfo is null || tabType != args.SourceInfo.SourceType)
        {
            return;
        }

        Task.Run(async () =>
        {
#pragma warning disable ConfigureAwaitChecker
            await TriggerReloadOfAvailableValuesAsync().ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker

            TrendTabInfo? tabConfig = _selectedTabInfo;
            if (_isResuming)
            {
                UpdateConfiguredTrendlinesAndSubscription(tabConfig, hasTabChanged: false);
            }
        }).FireAndForgetSafeAsync(this);
    }

    private void TrendModel_OnDataSourceAdded(object? sender, DataSourceAddedEventArgs e)
    {
        // Source added: like removal, but the rebuild after reloading runs only while resumed with
        // a multi-source tab, since single-source tabs show only the primary source.
        if (_isDisposed)
        {
            return;
        }

        DataSourceType tabType = TabSourceInfo.SourceType;
        if (e?.SourceInfo is null || tabType != e.SourceInfo.SourceType)
        {
            return;
        }

        UpdateIsMultiSourceModeAvailable(tabType);

        Task.Run(async () =>
        {
#pragma warning disable ConfigureAwaitChecker
            await TriggerReloadOfAvailableValuesAsync().ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker

            TrendTabInfo? tabConfig = _selectedTabInfo;
            if (_isDisposed || !_isResuming || tabConfig?.IsMultiSourceEnabled != true)
            {
                return;
            }

            UpdateConfiguredTrendlinesAndSubscription(tabConfig, hasTabChanged: false);
        }).FireAndForgetSafeAsync(this);
    }

    private void UpdateIsMultiSourceModeAvailable(DataSourceType type)
    {
        // Example: two imported sources give true, one gives false; the setter forwards a change
        // to all tabs.
        IsMultiSourceModeAvailable = _trendModel.AvailableSources.Count(x => x.SourceType == type) > 1;
    }

    private static Task FilterBySearchTermAsync(TrendStatisticTabViewModel? target,
                                                string? term)
    {
        // A null tab gives a completed task; otherwise filtering runs on the pool.
        if (target is null)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() => target.FilterTrendlinesByName(term));
    }

    /// <summary>
    /// Foreground uses normal service priority and RefreshInterval; background uses below-normal
    /// priority and a period of at least REFRESH_INTERVAL_BACKGROUND_MIN_MS. Due time zero makes
    /// the timer tick at once; errors are logged.
    /// </summary>
    private void UpdateTimerAndServiceThreadMode(bool isForeground)
    {
        ThreadPriority threadPriority;
        TimeSpan interval = _trendSystemHandle.RefreshInterval;

        if (isForeground)
        {
            threadPriority = ThreadPriority.Normal;
        }
        else
        {
            threadPriority = ThreadPriority.BelowNormal;
            if (interval.TotalMilliseconds < REFRESH_INTERVAL_BACKGROUND_MIN_MS)
            {
                interval = TimeSpan.FromMilliseconds(REFRESH_INTERVAL_BACKGROUND_MIN_MS);
            }
        }

        try
        {
            _trendSystemHandle?.LoaderService?.SetServiceThreadPriority(threadPriority);
            _autoPanAndDataRequestTimer?.Change(TimeSpan.Zero, interval);
        }
        catch (Exception e)
        {
            Logger.Error($"[{nameof(TrendSystemSubContentViewModel)}.{nameof(UpdateTimerAndServiceThreadMode)}]", e);
        }
    }

    private void UpdateTimeDifference()
    {
        // Handler for the connection's OnTimeChanged; reads the connection again and ignores a
        // missing one.
        IBoilerConnection? connection = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(TabSourceInfo.SourceId);

        if (connection is null)
        {
            return;
        }

        TimeDifference = connection.ConnectionInfo.TimeDifference;
    }

#endregion Helper

    /// <summary>
    /// Asks for a tab name and adds the tab in the model on the pool only when confirmed with valid
    /// fields; the view model for it is created in OnTrendTabsCollectionCollectionChanged, not
    /// here.
    /// </summary>
    public IAsyncCommand OpenAddStatisticTabDialogCommand => _openAddStatisticTabDialogCommand ??= new AsyncCommand(async () =>
    {
#pragma warning disable ConfigureAwaitChecker
        var dialogViewModel = new AddStatisticTabDialogViewModel();
        DialogResult dialogResult = await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);
#pragma warning restore ConfigureAwaitChecker

        string newTabName = dialogViewModel.Name;

        if (dialogResult == DialogResult.Affirmative && dialogViewModel.AllFieldsValid)
        {
#pragma warning disable ConfigureAwaitChecker
            await Task.Run(() =>
            {
                _trendSystemHandle.ConfigurationModel.AddNewTab(newTabName);
            }).ConfigureAwait(true);
#pragma warning restore ConfigureAwaitChecker
        }
    }, this);

    /// <summary>
    /// Flips the panel flag; the value is saved with the view state on suspend.
    /// </summary>
    public IAsyncCommand SwitchTrendlinesPanelVisibilityCommand => _switchTrendlinesPanelVisibilityCommand ??= new AsyncCommand(() =>
    {
        IsTrendlinesPanelCollapsed = !IsTrendlinesPanelCollapsed;
    }, this);

    /// <summary>
    /// Toggles play and pause on the loader; IsTrendResuming changes later through
    /// OnTrendStateChanged, not here.
    /// </summary>
    public IAsyncCommand SwitchResumeCommand => _switchResumeCommand ??= new AsyncCommand(() =>
    {
        if (!IsTrendResuming)
        {
            _trendSystemHandle.LoaderService.Resume();
        }
        else
        {
            _trendSystemHandle.LoaderService.Pause();
        }
    }, this);

    /// <summary>
    /// Keeps the visible width and aligns its end with the end of available data. Example: a 10
    /// minute view with data ending at 12:00 becomes 11:50 to 12:00.
    /// </summary>
    public IAsyncCommand JumpToLiveValueCommand => _jumpToLiveValueCommand ??= new AsyncCommand(() =>
    {
        TimeStampRange visibleTimeRange = _tabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();
        if (visibleTimeRange == TimeStampRange.NULL_RANGE)
        {
            return;
        }

        var visibleTimeSpan = visibleTimeRange.TotalTimeSpan;

        DateTime end = AvailableTrendRange.End;
        var newVisibleTimeStampRange = new TimeStampRange(end.Subtract(visibleTimeSpan), end);

        _tabsConfigurationModel.HorizontalRangeConfig.OverrideCurrentRange(newVisibleTimeStampRange);
        _oxyPlotWrapper.UpdateHorizontalRangeVisible(newVisibleTimeStampRange);
    }, this);

    /// <summary>
    /// Centers the current width on the chosen date and time, snaps to a data edge when there is no
    /// overlap, and clamps the result to the available range.
    /// </summary>
    public IAsyncCommand OpenJumpToTimestampDialogCommand => _openJumpToTimestampDialogCommand ??= new AsyncCommand(
        async () =>
    {
#pragma warning disable ConfigureAwaitChecker
        var dialogViewModel = new JumpToTimestampDialogViewModel(AvailableTrendRange);
        DialogResult dialogResult = await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);
#pragma warning restore ConfigureAwaitChecker
        if (dialogResult != DialogResult.Affirmative)
        {
            return;
        }

        // Used to check corresponding flag
        if (dialogViewModel.SelectedDate < DateTime.UnixEpoch)
        {
            return;
        }

        // Date comes from SelectedDate and time of day from SelectedTime; milliseconds are
        // dropped.
        DateTime targetCenter = new DateTime(
            dialogViewModel.SelectedDate.Year,
            dialogViewModel.SelectedDate.Month,
            dialogViewModel.SelectedDate.Day,
            dialogViewModel.SelectedTime.Hour,
            dialogViewModel.SelectedTime.Minute,
            dialogViewModel.SelectedTime.Second);

        TimeStampRange currentTimeStampRange = _tabsConfigurationModel.HorizontalRangeConfig.GetCurrentRange();
        if (currentTimeStampRange == TimeStampRange.NULL_RANGE)
        {
            currentTimeStampRange = _oxyPlotWrapper.GetVisibleHorizontalRange();
        }

        // Example: a width of 60 s and a target of 10:00:00 give 09:59:30 to 10:00:30.
        var currentMilliseconds = currentTimeStampRange.TotalTimeSpan.TotalMilliseconds;
        var newTimeStampRange = new TimeStampRange(
            targetCenter.Subtract(TimeSpan.FromMilliseconds(currentMilliseconds / 2d)),
            targetCenter.Add(TimeSpan.FromMilliseconds(currentMilliseconds / 2d)));

        // No overlap: a range after the data takes the last width of data, otherwise the first.
        // Example: data 08:00 to 09:00, target 10:00 and width 60 s give 08:59 to 09:00.
        if (!AvailableTrendRange.Overlaps(newTimeStampRange))
        {
            // Going to "Black nothingness".
            newTimeStampRange = newTimeStampRange.StartMs > AvailableTrendRange.EndMs
                ? new TimeStampRange(AvailableTrendRange.End.Subtract(TimeSpan.FromMilliseconds(currentMilliseconds)), AvailableTrendRange.End)
                : new TimeStampRange(AvailableTrendRange.Start, AvailableTrendRange.Start.Add(TimeSpan.FromMilliseconds(currentMilliseconds)));
        }

        // Decrease the calculated values in case they are out of range
        if (newTimeStampRange.EndMs > AvailableTrendRange.EndMs)
        {
            newTimeStampRange.EndMs = AvailableTrendRange.EndMs;
        }

        if (newTimeStampRange.StartMs < AvailableTrendRange.StartMs)
        {
            newTimeStampRange.StartMs = AvailableTrendRange.StartMs;
        }

        _tabsConfigurationModel.HorizontalRangeConfig.OverrideCurrentRange(newTimeStampRange);
        _oxyPlotWrapper.UpdateHorizontalRangeVisible(newTimeStampRange);
    }, this);

    /// <summary>
    /// HasRequestInterval is true only for live sources whose controller type is one of the three
    /// listed values; confirmed dialog values go to HandleUpdateIntervalChange.
    /// </summary>
    public IAsyncCommand OpenIntervalConfigurationDialogCommand => _openIntervalConfigurationDialogCommand ??= new AsyncCommand(
        async () =>
    {
        var hasRequestInterval = false;
        if (TabSourceInfo is LiveDataSourceInfo currentLiveDataSource)
        {
            BoilerControllerType? controllerType = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                .GetConnection(currentLiveDataSource.SourceId)?
                .ConnectionInfo
                .ControllerType;

            hasRequestInterval = controllerType == BoilerControllerType.Unknown ||
                                 controllerType == BoilerControllerType.LonWorks ||
                                 controllerType == (BoilerControllerType)255;
        }

        var dialogViewModel = new IntervalConfigurationDialogViewModel
        {
            HasRequestInterval = hasRequestInterval,
            RequestInterval = _trendModel.RequestInterval.TotalSeconds,
            UpdateInterval = _trendSystemHandle.RefreshInterval.TotalSeconds,
        };

#pragma warning disable ConfigureAwaitChecker
        DialogResult dialogResult = await DialogController.ShowDialogAsync(dialogViewModel).ConfigureAwait(true);
#pragma warning restore ConfigureAwaitChecker
        if (dialogResult == DialogResult.Affirmative)
        {
            HandleUpdateIntervalChange(dialogViewModel);
        }
    }, this);

    /// <summary>
    /// Stores the term in the view-state bundle and filters the selected tab without awaiting.
    /// </summary>
    public IAsyncCommand<string> SearchCommand => _searchCommand ??= new AsyncCommand<string>(searchTerm =>
    {
        TrendLineSearchTerm = searchTerm!;
        FilterBySearchTermAsync(SelectedStatisticTab, searchTerm).FireAndForgetSafeAsync(this);
    }, this);

    /// <summary>
    /// The file header is loaded first, and cancelling that ends the command. Sources, last
    /// settings and the saved range mode fill the dialog; on confirmation culture, header and
    /// optionally the whole available range are set and the export runs. The chosen mode and range
    /// option are kept in the bundle and the interval in app settings, where a save failure is only
    /// logged.
    /// </summary>
    public IAsyncCommand TrendExportCommand => _trendExportCommand ??= new AsyncCommand(async () =>
    {
        FileHeader? fileHeaderInfo;

        try
        {
#pragma warning disable ConfigureAwaitChecker
            fileHeaderInfo = await GetFileHeaderInformationAsync().ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker
        }
        catch (OperationCanceledException)
        {
            // User did press cancel in progress dialog.
            return;
        }

        TimeStampRange availableRange = AvailableTrendRange;
        IReadOnlyList<AbstractDataSourceInfo> selectableImportInfos = GetExportSources();
        ExportSettings lastExportSettings = GetExportSettings();
        var isUserDisplayRangeExportMode = _savedInstance.GetBool(BUNDLE_KEY_TREND_USER_EXPORT_RANGE_MODE, false);

        var dialog = new ExportConfigurationDialogViewModel(
            lastExportSettings,
            availableRange,
            isUserDisplayRangeExportMode,
            selectableImportInfos);

#pragma warning disable ConfigureAwaitChecker
        DialogResult dialogResult = await DialogController.ShowDialogAsync(dialog).ConfigureAwait(true);
#pragma warning restore ConfigureAwaitChecker
        if (dialogResult != DialogResult.Affirmative)
        {
            return;
        }

        ExportSettings settings = dialog.ExportSettings;
        settings.CultureInfo = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.CultureSettings.UiCulture;
        settings.FileHeaderInfo = fileHeaderInfo;

        if (dialog.DoExportAvailableRange)
        {
            settings.ExportRange = availableRange;
        }

#pragma warning disable ConfigureAwaitChecker
        await ExportTrendAsync(settings).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChecker

        _savedInstance.PutInt(BUNDLE_KEY_TREND_USER_EXPORT_MODE, (int)settings.Mode);
        _savedInstance.PutBool(BUNDLE_KEY_TREND_USER_EXPORT_RANGE_MODE, dialog.DoExportAvailableRange);

        try
        {
            ISettingsModel settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
            settingsModel.AppSettings.TrendSystemSettings.LastUsedExportInterval = settings.ExportInterval;
            settingsModel.SaveSettings();
        }
        catch (Exception e)
        {
            Logger.Error("[TrendExportCommand] Failed to update settings.", e);
        }
    }, this);

    #region ITrendUpdatesObserver Impl

    /// <summary>
    /// Loader callback: keeps the last non-null total range in AvailableTrendRange, passes the
    /// range to the plot boundaries even when it is null, then hands data and overall statistics
    /// on.
    /// </summary>
    public void OnTrendData(TrendDataEventArgs trendDataEventArgs)
    {
        TimeStampRange currentTotalDataRange = trendDataEventArgs.TotalDataRange;
        if (currentTotalDataRange != TimeStampRange.NULL_RANGE)
        {
            AvailableTrendRange = currentTotalDataRange;
        }

        _oxyPlotWrapper.UpdateHorizontalRangeBoundaries(currentTotalDataRange, _isConnection);

        _oxyPlotWrapper.OnTrendData(trendDataEventArgs);
        UpdateOverallStatistics(trendDataEventArgs);
    }

    /// <summary>
    /// Loading state is passed straight to the plot wrapper.
    /// </summary>
    public void OnTrendLoadingStateChanged(LoadingEventArgs loadingEventArgs)
    {
        _oxyPlotWrapper.OnTrendLoadingStateChanged(loadingEventArgs);
    }

    /// <summary>
    /// Paused maps to false and Playing to true; any other state keeps the current flag. The
    /// configuration's continuous update mode follows the flag.
    /// </summary>
    public void OnTrendStateChanged(TrendServiceStateChangedEventArgs stateChangedEventArgs)
    {
        _oxyPlotWrapper.OnTrendStateChanged(stateChangedEventArgs);

        bool isTrendResuming = stateChangedEventArgs.State switch
        {
            TrendServiceState.Paused => false,
            TrendServiceState.Playing => true,
            _ => IsTrendResuming
        };

        IsTrendResuming = isTrendResuming;

        _tabsConfigurationModel.HorizontalRangeConfig.EnableContinuousUpdateMode(isTrendResuming);
    }

    #endregion ITrendUpdatesObserver Impl
}
