/*
 * Sets up process-wide startup state: the log path, extra text encodings, and the lazily or
 * eagerly created services and models held in the MvvmLight SimpleIoc default container.
 * InitializeServicesAndModels has two modes: a reduced one for an exception-dialog instance that
 * registers only settings, licensing and language, and a full one that registers services, then
 * models, then starts a background temp-file cleanup. InitializeServices must run before
 * InitializeIocModels, because the settings registration there resolves the language manager and
 * data source manager registered earlier. ConfigureMvvmControllers must run before
 * ConfigureMvvmHandlers, which resolves the controllers and attaches the root handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Communication.Common.Caching;
using Communication.Common.Service;
using Communication.Common.Values.Service;
using Communication.Manager;
using Common.Licensing;
using Common.Settings;
using ZENROVEX.MVVM.Navigation;
using Common.Localization;
using Facility.Db.Client.Api;
using Facility.Db.Client.Queue;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Logging.Base;
using Visualization.App.Model.Components;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Common.Services;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.Diagnosis.Errors.Service;
using Visualization.App.Model.Diagnosis.Utils;
using Visualization.App.Model.Plugins;
using Visualization.App.Model.Plugins.OpcServer;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.Model.Settings;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Manager;
using Visualization.App.Properties;
using Visualization.App.Utils;
using Visualization.App.ViewModel.Split;
using Common.Util;

namespace Visualization.App.Model.Common.Initializing;

public static class AppInitializer
{
    public const int SERVICES_STARTUP_DELAY_MS = 2500;
    /// <summary>
    /// Same container as SimpleIoc.Default, which the methods below also use directly, so
    /// registrations made through either name are shared.
    /// </summary>
    private static readonly ISimpleIoc IO_C = SimpleIoc.Default;

    /// <summary>
    /// Initializes the logger.
    /// </summary>
    public static void InitializeLogger()
    {
        // A configured log path that cannot be resolved to a full path falls back to the default
        // log directory instead of failing startup.
        if (!SettingsModel.TryGetFullPath(Properties.Settings.Default.general_log_path, out var logPath))
        {
            logPath = Logging.LoggingDefaults.DefaultLogDir;
        }

        Logger.LogPath = logPath;
    }

    /// <summary>
    /// Loads and initializes all code pages.
    /// </summary>
    public static void LoadCodePages()
    {
        // On .NET Core only a few encodings are built in; registering this provider makes
        // Encoding.GetEncoding return legacy code pages such as Windows-1252.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

        /// <summary>
    /// Initializes all services and models.
    /// </summary>
    public static void InitializeServicesAndModels(bool isExceptionDialogInstance = false)
    {
        // The exception-dialog instance gets only what dialog views need; SettingsModel and
        // LanguageManager are built with null instead of a data source manager, and no background
        // cleanup runs.
        if (isExceptionDialogInstance)
        {
            // Every registration is guarded by IsRegistered, so repeated calls, or a later full
            // initialization, leave existing registrations and instances untouched.
            if (!IO_C.IsRegistered<ISettingsModel>())
            {
                IO_C.Register<ISettingsModel>(() =>
                {
                    return new SettingsModel(null);
                }, false);
            }

            if (!IO_C.IsRegistered<ILicensedFeaturesHandler>())
            {
                IO_C.Register<ILicensedFeaturesHandler>(() =>
                {
                    return new LicensedFeaturesHandler();
                }, false);
                // Resolving here creates the lazily registered handler at once so the view feature
                // manager holds the same instance the container hands out later.
                ViewFeatureManager.Instance.Initialize(
                    SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>());
            }

            if (!IO_C.IsRegistered<ILanguageManager>())
            {
                IO_C.Register<ILanguageManager>(() =>
                {
                    return new LanguageManager(null);
                }, true);
                var languageManager = (SimpleIoc.Default.GetInstance<ILanguageManager>());
                // The settings model was registered just above, so this resolve constructs it; the
                // null-conditional only guards AppSettings itself, and a null settings object
                // passes null to SetCulture.
                IApplicationSettings settings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
                languageManager.SetCulture(settings?.CultureSettings.UiCulture);
                ViewLocalizationManager.Instance.Initialize((languageManager));
            }
        }
        else
        {
            // Services come first because InitializeIocModels resolves ILanguageManager and
            // IDataSourceManager while registering the settings model.
            InitializeServices();

            InitializeIocModels();

            RunFileCleanupIfSingleInstance();

            LiteDbMemoryHelper.Enable(true);
        }
    }

        /// <summary>
        /// The first non-null host wins; a null host or any later host is ignored without error.
        /// </summary>
        internal static void RegisterPanelHost(ISplitPanelsHost panelsHost)
    {
        if (panelsHost == null || SimpleIoc.Default.IsRegistered<ISplitPanelsHost>())
        {
            return;
        }

        SimpleIoc.Default.Register<ISplitPanelsHost>(() => { return panelsHost; });
    }

    /// <summary>
    /// Configures the MVVM controllers.
    /// </summary>
    public static void ConfigureMvvmControllers()
    {
        // Each controller is registered lazily and created on first resolve, which
        // ConfigureMvvmHandlers triggers.
        if (!SimpleIoc.Default.IsRegistered<IDialogController>())
        {
            SimpleIoc.Default.Register<IDialogController>(() => { return new DialogController(); });
        }

        if (!SimpleIoc.Default.IsRegistered<IBusyController>())
        {
            SimpleIoc.Default.Register<IBusyController>(() => { return new BusyController(); });
        }

        if (!SimpleIoc.Default.IsRegistered<INavigationController>())
        {
            SimpleIoc.Default.Register<INavigationController>(() => { return new NavigationController(); });
        }
    }

    /// <summary>
    /// Configures the MVVM handlers.
    /// </summary>
    /// <param name="rootNavigationHandler">The root navigation handler.</param>
    /// <param name="rootBusyHandler">The root busy handler.</param>
    /// <param name="rootDialogHandler">The root dialog handler.</param>
    public static void ConfigureMvvmHandlers(INavigationHandler? rootNavigationHandler,
        IBusyHandler? rootBusyHandler, IDialogHandler? rootDialogHandler)
    {
        // All three handlers are checked before any is attached, so a null argument throws without
        // leaving the controllers half configured.
        if (rootNavigationHandler is null)
        {
            throw new ArgumentNullException(nameof(rootNavigationHandler));
        }

        if (rootBusyHandler is null)
        {
            throw new ArgumentNullException(nameof(rootBusyHandler));
        }

        if (rootDialogHandler is null)
        {
            throw new ArgumentNullException(nameof(rootDialogHandler));
        }

        // SimpleIoc throws when a type is not registered, so ConfigureMvvmControllers must have
        // run before this method.
        SimpleIoc.Default.GetInstance<IDialogController>().Handler = rootDialogHandler;
        SimpleIoc.Default.GetInstance<IBusyController>().Handler = rootBusyHandler;
        SimpleIoc.Default.GetInstance<INavigationController>().Handler = rootNavigationHandler;
    }
        private static void InitializeServices()
    {
        if (!IO_C.IsRegistered<IBoilerConnectionsManager>())
        {
            // The boolean argument to Register asks SimpleIoc to create the instance immediately;
            // registrations passing false, or omitting it, are created on first resolve.
            IO_C.Register<IBoilerConnectionsManager>(() => { return new BoilerConnectionsManager(); }, true);
        }

        if (!IO_C.IsRegistered<IDataSourceManager>())
        {
            IO_C.Register<IDataSourceManager>(() => { return new DataSourceManager(); }, false);
        }

        if (!IO_C.IsRegistered<ILanguageManager>())
        {
            // Resolving here creates the data source manager registered lazily above, so the
            // language manager shares the same instance.
            var connManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            IO_C.Register<ILanguageManager>(() => { return new LanguageManager(connManager); }, true);
            // Resolving here creates the language manager, though it is registered for immediate
            // creation anyway, and hands it to the view localization singleton.
            ViewLocalizationManager.Instance.Initialize(SimpleIoc.Default.GetInstance<ILanguageManager>());
        }

        if (!IO_C.IsRegistered<ILocalizedTexts>())
        {
            // The factory returns the existing singleton, the same object initialized above,
            // rather than a new object per registration.
            IO_C.Register<ILocalizedTexts>(() => { return ViewLocalizationManager.Instance; }, false);
        }

        if (!IO_C.IsRegistered<ILicensedFeaturesHandler>())
        {
            IO_C.Register<ILicensedFeaturesHandler>(() => { return new LicensedFeaturesHandler(); }, false);
            ViewFeatureManager.Instance.Initialize(
                SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>());
        }

        // The facility database client reads the connections' login licences through the same handler.
        if (!IO_C.IsRegistered<IFdbLicenseCredentials>())
        {
            // Resolved lazily; the cast throws InvalidCastException on first resolve if the
            // licensed features handler does not implement IFdbLicenseCredentials.
            IO_C.Register<IFdbLicenseCredentials>(() => (IFdbLicenseCredentials)SimpleIoc.Default.GetInstance<ILicensedFeaturesHandler>(), false);
        }

        if (!IO_C.IsRegistered<ISoftwareLicenseHandler>())
        {
            IO_C.Register<ISoftwareLicenseHandler>(() => { return new SoftwareLicenseHandler(); }, false);
        }

        if (!IO_C.IsRegistered<IErrorLogsMailServiceManager>())
        {
            IO_C.Register<IErrorLogsMailServiceManager>(() => { return new ErrorLogsMailServiceManager(); }, false);
        }

        if (!IO_C.IsRegistered<IBackgroundTaskProgressReporter>())
        {
            IO_C.Register<IBackgroundTaskProgressReporter>(() => { return new BackgroundTaskProgressReporter(); },
                false);
        }

        if (!IO_C.IsRegistered<IAutoTrendExportManager>())
        {
            IO_C.Register<IAutoTrendExportManager>(() => { return new AutoTrendExportManager(); });
        }

        if (!IO_C.IsRegistered<IOpcUaPluginManager>())
        {
            IO_C.Register<IOpcUaPluginManager>(() => { return new OpcUaPluginManager(); });
        }

        if (!IO_C.IsRegistered<IUserInputService>())
        {
            IO_C.Register<IUserInputService>(() => { return new UserDialogInputService(); }, false);
        }

        if (!IO_C.IsRegistered<IValueConversionUtil>())
        {
            IO_C.Register<IValueConversionUtil>(() => ValueConversionUtilProxy.Instance, false);
        }

        if (!IO_C.IsRegistered<IRequestQueue>())
        {
            // The request queue's database file lives under the cache root as fdb.db; the
            // connection string is built now, but the queue is only created on first resolve.
            string fullFileName = Path.Combine(CacheDirectoryUtil.CacheRootDir, "fdb.db");
            var connectionString = new LiteDbConnectionString(fullFileName, false, true, "DB_PASSWORD_PLACEHOLDER");
            IO_C.Register<IRequestQueue>(() => new RequestQueue(connectionString), false);
        }
    }

        private static void InitializeIocModels()
    {
        if (!IO_C.IsRegistered<IConnectionEntriesModel>())
        {
            // Registrations passing true are constructed during this call, so their constructors
            // run at startup, before the settings model and the culture are set up.
            IO_C.Register<IConnectionEntriesModel>(() => { return new ConnectionEntriesModel(); }, true);
        }

        if (!IO_C.IsRegistered<IConnectionEstablishmentModel>())
        {
            IO_C.Register<IConnectionEstablishmentModel>(() => { return new ConnectionEstablishmentModel(); },
                false);
        }

        if (!IO_C.IsRegistered<ITrendModel>())
        {
            IO_C.Register<ITrendModel>(() => { return new TrendModel(); }, true);
        }

        if (!IO_C.IsRegistered<IProtocolMetaDataModel>())
        {
            IO_C.Register<IProtocolMetaDataModel>(() => { return new ProtocolMetaDataModel(null); }, false);
        }

        if (!IO_C.IsRegistered<IComponentsModel>())
        {
            IO_C.Register<IComponentsModel>(() => { return new ComponentsModel(); }, false);
        }

        if (!IO_C.IsRegistered<ISettingsModel>())
        {
            // The data source manager was registered in InitializeServices; resolving it here
            // keeps settings and language manager on the same instance.
            var dataSourceManager = SimpleIoc.Default.GetInstance<IDataSourceManager>();
            IO_C.Register<ISettingsModel>(() => { return new SettingsModel(dataSourceManager); }, false);
            
            // Resolving forces construction of the settings model so the UI culture can be applied
            // before any view is shown.
            IApplicationSettings appSettings = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings;
            var lm = SimpleIoc.Default.GetInstance<ILanguageManager>();
            lm.SetCulture(appSettings.CultureSettings.UiCulture);
            // The handler captures this appSettings object and language manager, so later UI
            // culture changes are pushed to the language manager for the rest of the process.
            appSettings.OnUiCultureSettingsChanged += () =>
            {
                lm.SetCulture(appSettings.CultureSettings.UiCulture);
            };
        }

        if (!IO_C.IsRegistered<ISystemSchemaModel>())
        {
            IO_C.Register<ISystemSchemaModel>(() => { return new SystemSchemaModel(); }, true);
        }

        if (!IO_C.IsRegistered<IErrorLogsModel>())
        {
            IO_C.Register<IErrorLogsModel>(() => { return new ErrorLogsModel(); }, true);
        }

        if (!IO_C.IsRegistered<IDiagnoseUtilsModel>())
        {
            IO_C.Register<IDiagnoseUtilsModel>(() => { return new DiagnoseUtilsModel(); }, false);
        }

        if (!IO_C.IsRegistered<ISystemConfigurationModel>())
        {
            IO_C.Register<ISystemConfigurationModel>(() => { return new SystemConfigurationModel(); }, false);
        }
    }

        private static void RunFileCleanupIfSingleInstance()
    {
        // Runs in the background and is not awaited, so startup continues; any exception is caught
        // and logged inside the task instead of being lost.
        Task.Run(() =>
        {
            try
            {
                // The result includes the current process, so a count of 2 or more means another
                // instance with the same name is running and its temporary files are left alone.
                var processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                Logger.Default().Debug($"Running instances: {processes.Length}");
                if (processes.Length > 1)
                {
                    return;
                }

                // The shared temp directory may be null or absent, for example on a first run, and
                // is then skipped.
                string? tempDir = DirectoryUtil.GetTemporaryFileDirectory();
                if (tempDir != null && Directory.Exists(tempDir))
                {
                    CleanDirectoryRecursive(tempDir);
                }

                // Both directories are cleaned in turn; a failure in one call is caught by the
                // outer handler and skips the rest.
                string privateTempDir = Path.Combine(CacheDirectoryUtil.CacheRootDir, "~Tmp");
                if (Directory.Exists(privateTempDir))
                {
                    CleanDirectoryRecursive(privateTempDir);
                }
            }
            catch (Exception e)
            {
                Logger.Default().Error("[RunFileCleanupIfSingleInstance]", e);
            }
        });
    }

        /// <summary>
    /// Cleans the specified directory recursively.
    /// </summary>
    /// <param name="directory">The directory to clean.</param>
    private static void CleanDirectoryRecursive(string directory)
    {
        // Empties the directory but keeps it: files at the top level are deleted one by one, then
        // each subdirectory is deleted with its whole contents.
        var dirInfo = new DirectoryInfo(directory);
        var files = dirInfo.GetFiles();

        foreach (FileInfo file in files)
        {
            // A locked or protected file is logged as a warning and skipped, so one failure does
            // not stop the others.
            try
            {
                Logger.Default().Debug("[CleanDirectoryRecursive] Deleting file: " + file.Name);
                file.Delete();
            }
            catch (Exception e)
            {
                Logger.Default().Warn("[CleanDirectoryRecursive] Deleting file failed." + e.Message);
            }
        }

        var directories = dirInfo.GetDirectories();

        //delete the directories
        foreach (var dir in directories)
        {
            try
            {
                Logger.Default().Debug("[CleanDirectoryRecursive] Deleting directory: " + dir.Name);
                // Delete(true) removes the subtree in one call, so this method never calls itself;
                // a failure anywhere inside it leaves that subdirectory and logs a warning.
                dir.Delete(true);
            }
            catch (Exception e)
            {
                Logger.Default().Warn("[CleanDirectoryRecursive] Deleting directory failed. " + e.Message);
            }
        }
    }
}
