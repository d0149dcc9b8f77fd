/*
 * Dialog view model for configuring a trend export: the mode (selected trendlines or all available
 * data), the time range (the whole available range or a start and end built from separate date and
 * time pickers), the sampling interval, and one target CSV path per source. The constructor copies
 * the incoming ExportSettings into properties and builds one ExportFileViewModel per source whose
 * ID resolves. ExportPaths shows either all of them or only the first, depending on the mode. Each
 * file view model raises OnIsValidChanged, which this dialog turns into AreAllFieldsValid
 * notifications while resumed. Apply writes everything back into the same ExportSettings object
 * before completing with OK; Cancel changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using ZENROVEX.MVVM.Util;
using Common.Data;
using Common.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.ImportExport.Util;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Settings;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.IO.Export;
using Visualization.App.Utils;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.TrendSystem;

internal class ExportConfigurationDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
{
    /// <summary>
    /// Interval kept when the incoming settings carry a zero or negative ExportInterval.
    /// </summary>
    private const int DEFAULT_EXPORT_INTERVAL_SEC = 5;
    private readonly IReadOnlyList<AbstractDataSourceInfo> _exportSources;
    /// <summary>
    /// One entry per export source whose constant ID resolved, in the order of _exportSources.
    /// Unresolved sources are skipped, so this can hold fewer items than NumberOfExportSources.
    /// Order matters because selected-trendlines mode only uses the first entry.
    /// </summary>
    private readonly List<ExportFileViewModel> _allExportFileViewModels;
    private bool _isExportModeSelectedTrendlines;
    private double _backingFieldExportInterval = DEFAULT_EXPORT_INTERVAL_SEC;
    private bool _backingFieldDoExportAvailableRange;
    /// <summary>
    /// Date and time are held in separate fields; the combining properties take only the date part
    /// of the Date fields and only the time of day of the Time fields.
    /// </summary>
    private DateTime _configuredRangeStartDate = DateTime.Now;
    private DateTime _configuredRangeStartTime;
    private DateTime _configuredRangeEndDate = DateTime.Now;
    private DateTime _configuredRangeEndTime;
    private bool _isTimeRangeValid;

    private IAsyncCommand _backingFieldApplyCommand;
    private IAsyncCommand _backingFieldCancelCommand;
    private IAsyncCommand<string> _openExportFilePathDialogCommand;

    public ObservableCollection<ExportFileViewModel> ExportPaths { get; } = new ObservableCollection<ExportFileViewModel>();

    /// <summary>
    /// Throws ArgumentNullException for null settings or sources. The mode field is seeded before
    /// InitExportSettingsProperties, so the mode setter called there sees no change and schedules
    /// no rebuild; the rebuild is done explicitly once the file view models exist.
    /// </summary>
    public ExportConfigurationDialogViewModel(ExportSettings exportSettings, TimeStampRange availableRange, bool isExportRangeAvailableSelected, IReadOnlyList<AbstractDataSourceInfo> exportSources)
    {
        ExportSettings = exportSettings ?? throw new ArgumentNullException(nameof(exportSettings), "You have to provide valid export settings!");
        _exportSources = exportSources ?? throw new ArgumentNullException(nameof(exportSources), "You have to provide valid export sources!");
        _allExportFileViewModels = new List<ExportFileViewModel>(exportSources.Count);
        _isExportModeSelectedTrendlines = ExportSettings.Mode == ExportSettings.ExportMode.SelectedTrendLines;

        NumberOfExportSources = exportSources.Count;
        AvailableRange = availableRange;
        DoExportAvailableRange = isExportRangeAvailableSelected;

        InitExportSettingsProperties();
    }

    public override Task OnResumeAsync()
    {
        LogOnResume();

        // Subscriptions live from resume to suspend. OnSuspendAsync removes the same handler from
        // the same list, so the two calls must pair up or each file would notify more than once.
        foreach (var exportFileViewModel in _allExportFileViewModels)
        {
            exportFileViewModel.OnIsValidChanged += ExportFileViewModelOnIsValidChanged;
        }

        return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
        LogOnSuspend();

        foreach (var exportFileViewModel in _allExportFileViewModels)
        {
            exportFileViewModel.OnIsValidChanged -= ExportFileViewModelOnIsValidChanged;
        }

        return Task.CompletedTask;
    }

    public ExportSettings ExportSettings { get; }

    public int NumberOfExportSources { get; }

    public bool IsExportModeSelectedTrendlines
    {
        get { return _isExportModeSelectedTrendlines; }
        set
        {
            if (!SetBackingField(ref _isExportModeSelectedTrendlines, value))
            {
                return;
            }

            // Switching the mode rebuilds ExportPaths to show either every file or only the first.
            OnExportModeChanged(value ? ExportSettings.ExportMode.SelectedTrendLines : ExportSettings.ExportMode.AllAvailableData);

            RaisePropertyChanged(nameof(AreAllFieldsValid));
        }
    }

    /// <summary>
    /// When true, the configured start and end are ignored both by validation and by Apply.
    /// </summary>
    public bool DoExportAvailableRange
    {
        get { return _backingFieldDoExportAvailableRange; }
        set
        {
            if (!SetBackingField(ref _backingFieldDoExportAvailableRange, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(AreAllFieldsValid));
        }
    }

    public TimeStampRange AvailableRange { get; }

    #region Configured Range

    /// <summary>
    /// Example: a Date field on day D at 14:00 and a Time field at 08:30 give day D at 08:30.
    /// </summary>
    public DateTime ConfiguredRangeStart => ConfiguredRangeStartDate.Date.Add(ConfiguredRangeStartTime.TimeOfDay);

    public DateTime ConfiguredRangeEnd => ConfiguredRangeEndDate.Date.Add(ConfiguredRangeEndTime.TimeOfDay);

    #endregion Configured Range

    /// <summary>
    /// Held in seconds and converted to a TimeSpan only when Apply runs.
    /// </summary>
    public double ExportIntervalSeconds
    {
        get { return _backingFieldExportInterval; }
        set
        {
            if (!SetBackingField(ref _backingFieldExportInterval, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(AreAllFieldsValid));
        }
    }

    /// <summary>
    /// Each of the four date and time setters re-announces the combined range value it feeds and
    /// AreAllFieldsValid, since neither has a backing field.
    /// </summary>
    public DateTime ConfiguredRangeStartDate
    {
        get => _configuredRangeStartDate;
        set
        {
            if (!SetBackingField(ref _configuredRangeStartDate, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(ConfiguredRangeStart));
            RaisePropertyChanged(nameof(AreAllFieldsValid));
        }
    }

    public DateTime ConfiguredRangeStartTime
    {
        get => _configuredRangeStartTime;
        set
        {
            if (!SetBackingField(ref _configuredRangeStartTime, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(ConfiguredRangeStart));
            RaisePropertyChanged(nameof(AreAllFieldsValid));
        }
    }

    public DateTime ConfiguredRangeEndDate
    {
        get => _configuredRangeEndDate;
        set
        {
            if (!SetBackingField(ref _configuredRangeEndDate, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(ConfiguredRangeEnd));
            RaisePropertyChanged(nameof(AreAllFieldsValid));
        }
    }

    public DateTime ConfiguredRangeEndTime
    {
        get => _configuredRangeEndTime;
        set
        {
            if (!SetBackingField(ref _configuredRangeEndTime, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(ConfiguredRangeEnd));
            RaisePropertyChanged(nameof(AreAllFieldsValid));
        }
    }

    public bool AreAllFieldsValid => CheckAllFieldsValid();

    /// <summary>
    /// Not computed on read: Validate and CheckAllFieldsValid assign it as a side effect, so it
    /// reflects the last time one of them ran.
    /// </summary>
    public bool IsTimeRangeValid
    {
        get => _isTimeRangeValid;
        private set => SetBackingField(ref _isTimeRangeValid, value);
    }

    /// <summary>
    /// Writes into the ExportSettings instance passed to the constructor, so the caller sees the
    /// result through its own reference.
    /// </summary>
    public IAsyncCommand ApplyCommand => _backingFieldApplyCommand ??= new AsyncCommand(() =>
    {
        ExportSettings.Mode = IsExportModeSelectedTrendlines ? ExportSettings.ExportMode.SelectedTrendLines : ExportSettings.ExportMode.AllAvailableData;

        // With the available range chosen, the configured start and end are discarded.
        ExportSettings.ExportRange = DoExportAvailableRange ? AvailableRange : new TimeStampRange(ConfiguredRangeStart, ConfiguredRangeEnd);

        ExportSettings.ExportInterval = TimeSpan.FromSeconds(ExportIntervalSeconds);

        // Existing dictionaries are reused: only keys of the current file view models are
        // overwritten and any other keys stay. Every file view model is written, including those
        // hidden from ExportPaths in selected-trendlines mode.
        ExportSettings.FilePaths ??= new Dictionary<string, string>(_allExportFileViewModels.Count);
        ExportSettings.ResolvedSourceNames ??= new Dictionary<string, string>(_allExportFileViewModels.Count);

        foreach (var exportFileViewModel in _allExportFileViewModels)
        {
            ExportSettings.FilePaths[exportFileViewModel.Id] = exportFileViewModel.Path;
            ExportSettings.ResolvedSourceNames[exportFileViewModel.Id] = exportFileViewModel.Name;
        }

        Completion?.TrySetResult(DialogResult.OK);
    }, this);

    public IAsyncCommand CancelCommand => _backingFieldCancelCommand ??= new AsyncCommand(() =>
    {
        Completion?.TrySetResult(DialogResult.Cancel);
    },
    this);

    /// <summary>
    /// The parameter is the Id of an ExportPaths entry; First throws InvalidOperationException if
    /// no visible entry has that Id.
    /// </summary>
    public IAsyncCommand<string> OpenExportFilePathDialogCommand => _openExportFilePathDialogCommand ??= new AsyncCommand<string>(id =>
    {
        var targetPath = ExportPaths.First(p => p.Id == id);
        var result = targetPath.Path;
        string directory = null, fileName = null;

        // Prefills the save dialog from the current path. The directory is created if missing, and
        // any failure is only logged and leaves that part of the prefill unset.
        if (!string.IsNullOrEmpty(result))
        {
            try
            {
                directory = FileUtils.GetAbsolutePathOnly(targetPath.Path);
                if (!Directory.Exists(directory))
                {
                    Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(directory, out _);
                }
            }
            catch (Exception e)
            {
                Logger.Warn("[OpenExportFilePathDialogCommand] Failed to get or create directory.", e);
            }

            try
            {
                fileName = Path.GetFileName(result);
            }
            catch (Exception e)
            {
                Logger.Warn("[OpenExportFilePathDialogCommand] Failed to get file name.", e);
            }
        }

        // Offers a CSV filter first and an all-files filter second.
        var dialog = new SaveFileDialog()
        {
            Filter = $"{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_CSV_FILES} (.csv)|*.csv|{ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES} (*.*)|*.*",
            ValidateNames = true
        };

        if (directory != null)
        {
            dialog.InitialDirectory = directory;
        }
        if (fileName != null)
        {
            dialog.FileName = fileName;
        }

        var dialogResult = dialog.ShowDialogCentered();
        if (dialogResult == DialogResult.OK)
        {
            // GetFullPath turns the chosen name into an absolute path before the extension check.
            targetPath.Path = Path.GetFullPath(dialog.FileName);

            // Asserts the file ends in the expected .csv extension.
            if (!targetPath.Path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // Example: a chosen name report.txt becomes report.txt.csv, while report.CSV is
                // kept as it is.
                targetPath.Path += ".csv";
            }
        }
    }, this);

    public override string WindowTitle => ViewLocalizationManager.Instance.TXT_EXPORT_CONFIG;

    #region IDataErrorInfo

    public string Error => null;

    public string this[string columnName] => Validate(columnName);

    #endregion

    #region Private Methods

    /// <summary>
    /// The four range fields always return an empty message; their outcome is published through
    /// IsTimeRangeValid instead. Any other property name is logged and gets the general error text.
    /// </summary>
    private string Validate(string propertyName)
    {
        var message = string.Empty;

        if (propertyName == nameof(ConfiguredRangeStartDate) || propertyName == nameof(ConfiguredRangeStartTime) || propertyName == nameof(ConfiguredRangeEndDate) || propertyName == nameof(ConfiguredRangeEndTime))
        {
            // Any field still at DateTime.MinValue fails, and start must be strictly earlier than
            // end, so a zero-length range is rejected.
            IsTimeRangeValid = ConfiguredRangeStartDate != DateTime.MinValue && ConfiguredRangeStartTime != DateTime.MinValue && ConfiguredRangeEndDate != DateTime.MinValue && ConfiguredRangeEndTime != DateTime.MinValue && ConfiguredRangeStart < ConfiguredRangeEnd;
        }
        else
        {
            Logger.Warn($"Validation not implemented for property: {propertyName}");
            message = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
        }

        return message;
    }

    private void InitExportSettingsProperties()
    {
        // Assigns the value already seeded in the constructor, so the setter finds it unchanged
        // and schedules no mode rebuild here.
        IsExportModeSelectedTrendlines = ExportSettings.Mode == ExportSettings.ExportMode.SelectedTrendLines;

        // Example: 2500 ms becomes 2.5 seconds; zero or a negative interval keeps the default of
        // 5.
        if (ExportSettings.ExportInterval.TotalMilliseconds > 0)
        {
            ExportIntervalSeconds = ExportSettings.ExportInterval.TotalSeconds;
        }

        // Start and end feed both their date and their time pickers; the combining properties
        // later take only the relevant part of each.
        ConfiguredRangeStartDate = ExportSettings.ExportRange.Start;
        ConfiguredRangeStartTime = ExportSettings.ExportRange.Start;
        ConfiguredRangeEndDate = ExportSettings.ExportRange.End;
        ConfiguredRangeEndTime = ExportSettings.ExportRange.End;

        // The file view models must exist before OnExportModeChanged copies them into ExportPaths.
        PrefillTargetFilePaths();

        OnExportModeChanged(ExportSettings.Mode);
    }

    /// <summary>
    /// Services come from SimpleIoc. For each source, the constant source ID becomes Id and later
    /// the key in the settings dictionaries, a suggested .csv path under the default trend export
    /// directory becomes Path, and the name from the data source manager becomes Name, which is
    /// null when the manager returns no name.
    /// </summary>
    private void PrefillTargetFilePaths()
    {
        var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
        var trendModel = SimpleIoc.Default.GetInstance<ITrendModel>();
        var defaultPath = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.TrendSystemSettings.DefaultTrendExportDirectory;
        var localizedSuffix = ViewLocalizationManager.Instance.TXT_EXPORT_SUFFIX_TREND;

        foreach (var exportSource in _exportSources)
        {
            var id = trendModel.GetConstantSourceId(exportSource.SourceId);
            if (string.IsNullOrWhiteSpace(id))
            {
                Logger.Error("Failed to resolve source ID for trend export.");
                // A skipped source gets no target file and never appears in FilePaths or
                // ResolvedSourceNames.
                continue;
            }
            string filepath = ExportFileNamingUtil.GetSuggestedFilePath(exportSource, defaultPath, ".csv", DateTime.Now, localizedSuffix);

            var name = dataSourceManager.GetSourceName(exportSource)?.Name;
            _allExportFileViewModels.Add(new ExportFileViewModel(id, name, filepath));
        }
    }

    /// <summary>
    /// Re-announces the computed flag whenever a file path's validity flips.
    /// </summary>
    private void ExportFileViewModelOnIsValidChanged()
    {
        RaisePropertyChanged(nameof(AreAllFieldsValid));
    }

    /// <summary>
    /// The range check comes first: a custom range must be valid unless the whole available range
    /// is exported. In selected-trendlines mode only the first file counts, and no files means
    /// invalid. In all-data mode every file must be valid, and an empty list passes because All is
    /// true on an empty sequence. A file's IsValid stays false until its path has been validated
    /// once.
    /// </summary>
    private bool CheckAllFieldsValid()
    {
        IsTimeRangeValid = ConfiguredRangeStartDate != DateTime.MinValue && ConfiguredRangeStartTime != DateTime.MinValue && ConfiguredRangeEndDate != DateTime.MinValue && ConfiguredRangeEndTime != DateTime.MinValue && ConfiguredRangeStart < ConfiguredRangeEnd;

        if (!DoExportAvailableRange && !IsTimeRangeValid)
        {
            return false;
        }

        return IsExportModeSelectedTrendlines ? _allExportFileViewModels.FirstOrDefault()?.IsValid ?? false : _allExportFileViewModels.All(x => x.IsValid);
    }

    /// <summary>
    /// Rebuilds ExportPaths through the UI-thread helper. The returned task is handed to
    /// FireAndForgetSafeAsync and not awaited here.
    /// </summary>
    private void OnExportModeChanged(ExportSettings.ExportMode mode)
    {
        TaskUtilities.FireAndForgetSafeAsync(ExecuteOnUiThreadAsync(() =>
        {
            ExportPaths.Clear();
            if (mode == ExportSettings.ExportMode.AllAvailableData)
            {
                foreach (var exportFileViewModel in _allExportFileViewModels)
                {
                    ExportPaths.Add(exportFileViewModel);
                }
            }
            else
            {
                // Selected-trendlines mode shows only the first file view model; with none, the
                // list stays empty and an error is logged.
                var viewModel = _allExportFileViewModels.FirstOrDefault();
                if (viewModel is null)
                {
                    Logger.Error("[ExportConfigurationDialogViewModel.OnExportModeChanged] Invalid state. No target file path configured.");
                    return;
                }

                ExportPaths.Add(viewModel);
            }
        }, DispatcherPriority.Normal), this);
    }

    #endregion
}

/// <summary>
/// One export target: the resolved source ID, its display name and an editable path. IsValid is
/// computed only when the IDataErrorInfo indexer is asked about Path, so it starts false, and every
/// change raises OnIsValidChanged for the owning dialog.
/// </summary>
internal class ExportFileViewModel : BaseViewModel, IDataErrorInfo
{
    private string _path;
    private bool _isValid;

    public event Action OnIsValidChanged;

    public ExportFileViewModel(string id, string name, string path)
    {
        Id = id;
        Name = name;
        Path = path;
    }

    public string Id { get; }

    public string Name { get; }

    public string Path
    {
        get => _path;
        // Setting the path does not validate it; validation happens only when the indexer is
        // queried.
        set => SetBackingField(ref _path, value);
    }

    public bool IsValid
    {
        get => _isValid;
        private set
        {
            if (!SetBackingField(ref _isValid, value))
            {
                return;
            }

            OnIsValidChanged?.Invoke();
        }
    }

    #region IDataErrorInfo

    public string Error => null;

    public string this[string columnName] => Validate(columnName);

    #endregion

    #region Private Methods

    private string Validate(string propertyName)
    {
        var message = string.Empty;

        if (propertyName == nameof(Path))
        {
            // Updating IsValid here is a side effect that notifies the owning dialog through
            // OnIsValidChanged.
            IsValid = FileUtils.IsValidFilePath(Path);
            if (!IsValid)
            {
                message = ViewLocalizationManager.Instance.VALIDATION_INVALID_FILE_PATH;
            }
        }
        else
        {
            Logger.Warn($"Validation not implemented for property: {propertyName}");
            message = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
        }

        return message;
    }

    #endregion

    public override Task OnResumeAsync()
    {
        return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
        return Task.CompletedTask;
    }
}
