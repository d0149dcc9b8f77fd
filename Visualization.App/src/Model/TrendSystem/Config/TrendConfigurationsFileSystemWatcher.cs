/*
 * Keeps four observable lists of trend configuration XML files found under a configured directory
 * tree: one holds every file, and three keep only files whose path relative to that directory
 * starts with a controller-type folder name. A FileSystemWatcher runs only while at least one
 * handle from GetWatcherHandle is alive. Its create, rename, delete and change events for .xml
 * files or extensionless paths trigger a full rescan. A change to the directory setting restarts
 * the watcher on the new path. The lists are changed under SynchronizationContext, the lock WPF
 * binding also uses for them, so rescans can run on watcher threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using ZENROVEX.MVVM.Command;
using Common;
using Common.Settings;
using Common.Util;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Logging;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Settings;

namespace Visualization.App.Model.TrendSystem.Config;

internal class TrendConfigurationsFileSystemWatcher
{
    /// <summary>
    /// Evaluated once at type initialization; it gates all per-event debug logging.
    /// </summary>
    private static readonly bool ENABLE_VERBOSE_LOGGING = BuildConfigHelper.Instance.IsDebug ||
                                                          BuildConfigHelper.Instance.IsStaging;
    public static TrendConfigurationsFileSystemWatcher Instance { get; } = new();
    private readonly ILog _logger = Logger.Default();

    /// <summary>
    /// Lock object registered with WPF collection synchronization. Every change to the four lists
    /// must hold it so bound views never read a half-replaced list.
    /// </summary>
    public object SynchronizationContext { get; } = new();

    private TrendConfigurationsFileSystemWatcher()
    {
        Init();
    }

    public bool IsEnabled { get; private set; } = false;
    private string? _backingFieldWatchBaseDirectory;
    /// <summary>
    /// The setter reacts only to a changed value, so assigning the same path again does not restart
    /// the watcher.
    /// </summary>
    public string? WatchBaseDirectory
    {
        get => _backingFieldWatchBaseDirectory;
        private set
        {
            if (_backingFieldWatchBaseDirectory == value)
            {
                return;
            }

            _backingFieldWatchBaseDirectory = value;
            OnWatchBaseDirectoryChanged(value);
        }
    }

    /// <summary>
    /// Assigned on the UI thread in Init; null! only covers the time before that.
    /// </summary>
    public RangedObservableCollection<TrendConfigurationItem> DefaultConfigurations { get; private set; } = null!;
    public RangedObservableCollection<TrendConfigurationItem> DefaultConfigurationsLtc3200 { get; private set; } = null!;
    public RangedObservableCollection<TrendConfigurationItem> DefaultConfigurationsSps4000 { get; private set; } = null!;
    public RangedObservableCollection<TrendConfigurationItem> DefaultConfigurationsLtc5000 { get; private set; } = null!;

    /// <summary>
    /// Number of live WatchHandle instances, guarded by _handleCounterLock. The watcher runs only
    /// while this is above zero.
    /// </summary>
    private int _handleCounter = 0;
    private readonly object _handleCounterLock = new();

    public IDisposable GetWatcherHandle()
    {
        return new WatchHandle(this).Enter();
    }

    public RangedObservableCollection<TrendConfigurationItem> GetObservableCollection(
        AbstractDataSourceInfo dataSourceInfo
    )
    {
        // Live sources take the type from their cache key and imports from their file header. An
        // import without a header, or any other source kind, yields null and so the unfiltered
        // list.
        BoilerControllerType? controllerType = dataSourceInfo switch
        {
            LiveDataSourceInfo info => info.CacheKey.ControllerType,
            ImportedDataSourceInfo import => import.FileHeader?.ControllerType,
            _ => null
        };

        return GetObservableCollection(controllerType);
    }

    public RangedObservableCollection<TrendConfigurationItem> GetObservableCollection(
        BoilerControllerType? controllerType
    )
    {
        if (controllerType.HasValue)
        {
            // Unknown shares the collection of the first listed controller type. Enum values
            // without a case fall back to the full list.
            return controllerType.Value switch
            {
                BoilerControllerType.Unknown => DefaultConfigurationsLtc3200,
                BoilerControllerType.LTC3200 => DefaultConfigurationsLtc3200,
                BoilerControllerType.SPS4000 => DefaultConfigurationsSps4000,
                BoilerControllerType.LTC5000 => DefaultConfigurationsLtc5000,
                _ => DefaultConfigurations
            };
        }

        return DefaultConfigurations;
    }

    private void Init()
    {
        var settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
        IApplicationSettings appSettings = settingsModel.AppSettings;

        // Subscribing first means later settings changes go through the same WatchBaseDirectory
        // setter as this initial assignment.
        appSettings.OnTrendSystemsSettingsChanged += OnTrendSystemAppSettingsChanged;
        // IsEnabled is still false here, so a valid path returns early from
        // OnWatchBaseDirectoryChanged without creating a watcher.
        WatchBaseDirectory = appSettings.TrendSystemSettings.DefaultTrendConfigurationsDirectory;

        // WPF requires EnableCollectionSynchronization to be called on the UI thread, so the lists
        // are created and registered there.
        ExecuteOnUiThread(
            () =>
            {
                DefaultConfigurations = [];
                DefaultConfigurationsLtc3200 = [];
                DefaultConfigurationsSps4000 = [];
                DefaultConfigurationsLtc5000 = [];

                BindingOperations.EnableCollectionSynchronization(DefaultConfigurations, SynchronizationContext);
                BindingOperations.EnableCollectionSynchronization(DefaultConfigurationsLtc3200, SynchronizationContext);
                BindingOperations.EnableCollectionSynchronization(DefaultConfigurationsSps4000, SynchronizationContext);
                BindingOperations.EnableCollectionSynchronization(DefaultConfigurationsLtc5000, SynchronizationContext);
            }
        );

        // Fills the lists once at startup, although no watcher runs until the first handle is
        // taken.
        RebuildDefaultConfigurationCollections();
    }

    private void OnTrendSystemAppSettingsChanged()
    {
        IApplicationSettings appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
        WatchBaseDirectory = appSettings.TrendSystemSettings.DefaultTrendConfigurationsDirectory;
    }

    private void OnWatchBaseDirectoryChanged(string? baseDirectory)
    {
        // GetFullPath throws for null, whitespace or malformed paths. Any such exception marks the
        // path invalid.
        var isValid = !string.IsNullOrWhiteSpace(baseDirectory);
        try
        {
            baseDirectory = Path.GetFullPath(baseDirectory!);
        }
        catch (Exception)
        {
            isValid = false;
        }

        // An invalid path is only logged, and the code still continues to the directory creation
        // and restart below. A valid path with the watcher disabled stops here.
        if (!isValid)
        {
            _logger.Error(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(OnWatchBaseDirectoryChanged)}] Invalid path: {baseDirectory}");
        }
        else
        {
            if (!IsEnabled)
            {
                return;
            }

            _logger.Info(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(OnWatchBaseDirectoryChanged)}] Base directory changed: {baseDirectory}");
        }

        try
        {
            // FileSystemWatcher needs an existing directory, so a missing one is created first.
            // The creation result is discarded.
            if (!Directory.Exists(baseDirectory))
            {
#pragma warning disable CS0219
                var created = false;
                _ = DirectoryUtil.TryCreateDirectoryWithPermissions(baseDirectory!, out created);
#pragma warning restore CS0219
            }

            // Disable then Enable disposes the watcher on the old path and builds one on
            // WatchBaseDirectory, which already holds the new value.
            Disable();
            Enable();
        }
        catch (Exception exception)
        {
            _logger.Info(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(OnWatchBaseDirectoryChanged)}] Error: {exception.Message}");
        }
    }

    private void Enable()
    {
        _logger.Info($"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(Enable)}]");

        // Set before creation, so IsEnabled stays true even if creation fails. A later
        // CheckIfWatchedDirectoryExists then retries through a restart.
        IsEnabled = true;
        var baseDirectory = WatchBaseDirectory!;
        if (!Directory.Exists(baseDirectory))
        {
#pragma warning disable CS0219
            var created = false;
            _ = DirectoryUtil.TryCreateDirectoryWithPermissions(baseDirectory, out created);
#pragma warning restore CS0219
        }

        try
        {
            _fileSystemWatcher = CreateWatcher(baseDirectory);
        }
        catch (Exception exception)
        {
            _logger.Error(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(Enable)}] Failed to create file system watcher",
                exception);
            // The failure is passed to the shared error handler without awaiting the result.
            SimpleIoc.Default.GetInstance<IErrorHandler>().HandleErrorAsync(exception).FireAndForgetSafeAsync();
        }

        // Rescans after every enable, because files may have changed while no watcher was running.
        RebuildDefaultConfigurationCollections();
    }

    private void Disable()
    {
        _logger.Info($"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(Disable)}]");

        IsEnabled = false;
        DisposeCurrentWatcher();
    }

    private FileSystemWatcher CreateWatcher(string baseDirectory)
    {
        // Watches file and directory name changes across the whole subtree. EnableRaisingEvents in
        // the initializer starts delivery at once.
        var watcher = new FileSystemWatcher(baseDirectory)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
            IncludeSubdirectories = true,
            EnableRaisingEvents = true
        };

        watcher.Created += WatcherOnCreated;
        watcher.Renamed += WatcherOnRenamed;
        watcher.Deleted += WatcherOnDeleted;
        watcher.Changed += WatcherOnChanged;
        watcher.Error += WatcherOnError;

        return watcher;
    }

    private void DisposeCurrentWatcher()
    {
        // Clearing the field first makes a second call a no-op instead of disposing the same
        // instance twice.
        var watcher = _fileSystemWatcher;
        if (watcher == null)
        {
            return;
        }

        _fileSystemWatcher = null;

        // Detaching the handlers stops the old instance from calling back into this singleton.
        watcher.Created -= WatcherOnCreated;
        watcher.Renamed -= WatcherOnRenamed;
        watcher.Deleted -= WatcherOnDeleted;
        watcher.Changed -= WatcherOnChanged;
        watcher.Error -= WatcherOnError;

        watcher.SafeDispose();
    }

    private void WatcherOnCreated(object sender, FileSystemEventArgs e)
    {
        if (ENABLE_VERBOSE_LOGGING)
        {
            _logger.Debug(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(WatcherOnCreated)}] '{e.Name}'");
        }

        // All four event handlers share this filter and then rebuild every list from scratch
        // rather than patching single entries.
        if (!CheckFileOrDirectoryChange(e))
        {
            return;
        }

        RebuildDefaultConfigurationCollections();
    }
    
    private void WatcherOnRenamed(object sender, RenamedEventArgs e)
    {
        if (ENABLE_VERBOSE_LOGGING)
        {
            _logger.Debug(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(WatcherOnRenamed)}] '{e.OldName}' -> '{e.Name}'");
        }

        if (!CheckFileOrDirectoryChange(e))
        {
            return;
        }

        RebuildDefaultConfigurationCollections();
    }

    private void WatcherOnDeleted(object sender, FileSystemEventArgs e)
    {
        if (ENABLE_VERBOSE_LOGGING)
        {
            _logger.Debug(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(WatcherOnDeleted)}] '{e.Name}'");
        }

        if (!CheckFileOrDirectoryChange(e))
        {
            return;
        }

        RebuildDefaultConfigurationCollections();
    }

    private void WatcherOnChanged(object sender, FileSystemEventArgs e)
    {
        if (ENABLE_VERBOSE_LOGGING)
        {
            _logger.Debug(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(WatcherOnChanged)}] '{e.Name}'");
        }

        if (!CheckFileOrDirectoryChange(e))
        {
            return;
        }

        RebuildDefaultConfigurationCollections();
    }

    private void WatcherOnError(object sender, ErrorEventArgs e)
    {
        _logger.Error(
            $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(WatcherOnError)}] {e.GetException().Message}");

        // Watcher errors are answered by checking the directory. If it vanished, it is recreated
        // and the watcher restarted.
        CheckIfWatchedDirectoryExists();
    }

    private FileSystemWatcher? _fileSystemWatcher = null;

    private void CheckIfWatchedDirectoryExists()
    {
        string? baseDirectory = WatchBaseDirectory;
        if (Directory.Exists(baseDirectory))
        {
            return;
        }

#pragma warning disable CS0219
        var created = false;
        _ = DirectoryUtil.TryCreateDirectoryWithPermissions(baseDirectory!, out created);
#pragma warning restore CS0219

        // With the watcher enabled, a restart re-attaches to the recreated directory and rescans.
        // Otherwise only a rescan runs.
        if (IsEnabled)
        {
            Disable();
            Enable();
        }
        else
        {
            RebuildDefaultConfigurationCollections();
        }
    }

    private bool CheckFileOrDirectoryChange(FileSystemEventArgs e)
    {
        // Upper-casing makes the extension test case-insensitive. For example, "C:\cfg\Boiler.Xml"
        // passes and "notes.txt" fails. A folder or an extensionless file passes because
        // Path.GetExtension returns empty.
        var path = e.FullPath.ToUpperInvariant().Trim();
        var isXmlOrDirectory = path.EndsWith(".XML") || string.IsNullOrWhiteSpace(Path.GetExtension(path));
        if (ENABLE_VERBOSE_LOGGING)
        {
            _logger.Debug(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(CheckFileOrDirectoryChange)}] {nameof(isXmlOrDirectory)}={isXmlOrDirectory}, {nameof(path)}={path}");
        }

        return isXmlOrDirectory;
    }

    private static void ExecuteOnUiThread(Action action)
    {
        // Runs the action inline on the dispatcher thread; from any other thread it blocks until
        // the dispatcher has run it.
        if (Application.Current.Dispatcher.CheckAccess())
        {
            action.Invoke();
        }
        else
        {
            Application.Current.Dispatcher.Invoke(action);
        }
    }

    private void RebuildDefaultConfigurationCollections()
    {
        string? directory = WatchBaseDirectory;
        // If the directory is missing, all four lists are emptied instead.
        if (Directory.Exists(directory))
        {
            // The disk scan runs outside the lock; only replacing list contents holds it.
            IReadOnlyList<TrendConfigurationItem> items = GetTrendConfigurationItems(directory);

            lock (SynchronizationContext)
            {
                SynchronizeToCollection(items, DefaultConfigurations);
                SynchronizeToCollection(Filter(items, BoilerControllerType.LTC3200, directory), DefaultConfigurationsLtc3200);
                SynchronizeToCollection(Filter(items, BoilerControllerType.SPS4000, directory), DefaultConfigurationsSps4000);
                SynchronizeToCollection(Filter(items, BoilerControllerType.LTC5000, directory), DefaultConfigurationsLtc5000);
            }
        }
        else
        {
            _logger.Warn($"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(RebuildDefaultConfigurationCollections)}] Watch directory does not exist: {directory}");

            lock (SynchronizationContext)
            {
                DefaultConfigurations.Clear();
                DefaultConfigurationsLtc3200.Clear();
                DefaultConfigurationsSps4000.Clear();
                DefaultConfigurationsLtc5000.Clear();
            }
        }
    }

    private static IReadOnlyList<TrendConfigurationItem> GetTrendConfigurationItems(string directory)
    {
        // Searches the whole subtree, then sorts by upper-cased Name so the order ignores case.
        return Directory.GetFiles(directory, "*.xml", SearchOption.AllDirectories)
            .Select(x =>
            {
                return new TrendConfigurationItem(x);
            })
            .OrderBy(x =>
            {
                return x.Name.ToUpperInvariant();
            })
            .ToList();
    }

    private void SynchronizeToCollection(
        IReadOnlyList<TrendConfigurationItem> items,
        RangedObservableCollection<TrendConfigurationItem> target
    )
    {
        try
        {
            // Empty input with an already empty target skips ReplaceRange. Empty input with a
            // non-empty target still goes through ReplaceRange, which clears it.
            if (items == null || items.Count == 0)
            {
                if (target.Count == 0)
                {
                    return;
                }
            }

            target.ReplaceRange(items);
        }
        catch (Exception exception)
        {
            // Exceptions are logged and swallowed, so one failing list does not stop the remaining
            // lists from being updated.
            _logger.Error(
                $"[{nameof(TrendConfigurationsFileSystemWatcher)}.{nameof(SynchronizeToCollection)}] Error: {exception.Message}");
        }
    }

    private static IReadOnlyList<TrendConfigurationItem> Filter(
        IReadOnlyList<TrendConfigurationItem> items,
        BoilerControllerType filter,
        string baseDirectory
    )
    {
        List<TrendConfigurationItem> config = [];
        for (var idx = 0; idx < items.Count; idx++)
        {
            TrendConfigurationItem item = items[idx];

            // The test is a plain, case-sensitive prefix match on the path relative to the base.
            // For example, base C:\cfg and file C:\cfg\X\a.xml give "X\a.xml".
            var relative = Path.GetRelativePath(baseDirectory, item.Path).TrimStart();
            switch (filter)
            {
                case BoilerControllerType.Unknown:
                case BoilerControllerType.LTC3200:
                    if (relative.StartsWith("LTC3200"))
                    {
                        config.Add(item);
                    }
                    continue;
                case BoilerControllerType.SPS4000:
                    if (relative.StartsWith("SPS4000"))
                    {
                        config.Add(item);
                    }
                    continue;
                case BoilerControllerType.LTC5000:
                    if (relative.StartsWith("LTC5000"))
                    {
                        config.Add(item);
                    }
                    continue;

                // Controller types without a case keep every item, through the Add after the
                // switch.
                default:
                    break;
            }

            config.Add(item);
        }

        return config;
    }

    /// <summary>
    /// Reference-counted lease on the watcher: Enter increments the shared counter and Dispose
    /// decrements it.
    /// </summary>
    private class WatchHandle : IDisposable
    {
        private readonly TrendConfigurationsFileSystemWatcher _watcher;
        private bool _isDisposed;

        public WatchHandle(TrendConfigurationsFileSystemWatcher watcher)
        {
            _watcher = watcher;
        }

        public WatchHandle Enter()
        {
            _isDisposed = false;

            lock (_watcher._handleCounterLock)
            {
                _watcher._handleCounter++;

                // The first handle starts the watcher; later handles only make sure the directory
                // still exists. Example: two Enter calls then one Dispose leave it running, and
                // the second Dispose stops it.
                if (_watcher._handleCounter == 1)
                {
                    _watcher.Enable();
                }
                else
                {
                    _watcher.CheckIfWatchedDirectoryExists();
                }
            }

            return this;
        }

        public void Dispose()
        {
            // A handle decrements at most once, so disposing it twice cannot stop a watcher that
            // other handles still hold.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            lock (_watcher._handleCounterLock)
            {
                _watcher._handleCounter--;
                if (_watcher._handleCounter <= 0)
                {
                    // The count is clamped at zero, and Disable runs whenever it reaches zero.
                    _watcher._handleCounter = 0;
                    _watcher.Disable();
                }
            }
        }
    }
}
