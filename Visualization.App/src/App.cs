using Common.Licensing;
using Communication.Common.Caching;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using Visualization.App.Migration;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Resources;
using Visualization.App.Utils;
using Visualization.App.View;
using Visualization.App.View.Dialog;
using Visualization.App.View.Helper;
using Visualization.App.View.Helper.Vlc;
using Visualization.App.ViewModel;
using Visualization.App.ViewModel.Settings;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using static System.StringComparison;
using static Logging.Logger;

namespace Visualization.App
{
    public partial class App
    {
        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setups and starts the application.
        /// First checks if the application was used to display an unhandled exception (signatures: -exception="{...}")
        /// and then handle the exception, otherwise initialize the logger, LiteDb db, Plugin Manager,
        /// ClearingService, register ViewModels, Dialogs, etc.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                // Any argument starting with "-exception=", in any letter case, wins over every
                // other option, so a crash-report run never shows the splash screen or the main
                // window.
                if (e.Args.Any(x => x.StartsWith("-exception=", OrdinalIgnoreCase)))
                {
                    // ShowExceptionStartup is async void and returns at its first await. The
                    // process then ends through Environment.Exit in its finally block.
                    ShowExceptionStartup(e);
                    return;
                }
            }

            // Handle command-line arguments
            if (CommandLine.IsHelpRequested(e.Args))
            {
                // Print CLI help
                CommandLine.PrintCliHelp(true);
                Environment.Exit(0);
                return;
            }

            if (ApplicationMigrationLogic.IsMigrationRequested(e.Args))
            {
                ApplicationMigrationLogic migrator = new();
                // The migrator's return value becomes the process exit code. Environment.Exit does
                // not return, so the return below is never reached.
                Environment.Exit(migrator.Migrate(e.Args));
                return;
            }

            // LibVLC Plugin Cache Generation
            if (LibVlcManager.IsPluginCacheGenerationRequested(e.Args))
            {
                // This is required by libVLC and might be required so that Installers can run this subprocess after installation to generate the plugins cache.
                // Currently this should only be desired on Linux and macOS, but on Windows it doesn't seem to have a negative effect.
                Environment.Exit(LibVlcManager.GeneratePluginCache() ? 0 : 1);
                return;
            }

            // The splash is shown before DefaultStartup so it stays visible while the logger,
            // services and license are initialized.
            MySplashScreen mySplashScreen = new();
            mySplashScreen.Show(true);

            DefaultStartup(e);
        }

        /// <summary>
        /// Intializes the application and necessary utilities (esepcially logging), then starts the main ui.
        /// </summary>
        private void DefaultStartup(StartupEventArgs e)
        {
            try
            {
                // Parse CLI arguments
                CommandLineArguments cliArgs = CommandLine.ParseArguments(e.Args);

                // Check for white label mode
                if (cliArgs != null)
                {
                    // This runs before any window or service is created. When parsing yields null,
                    // branding keeps its default.
                    BuildConfigHelper.Instance.IsWithoutBranding = cliArgs.IsWithoutBranding;
                }

                InitializeComponent();

                // Every Default() call below depends on this. Help, migration and plugin-cache
                // runs exit before the logger exists.
                AppInitializer.InitializeLogger();
                Default().Info("\n\n################################### Application Startup ###################################\n\n");
                Default().Info($"Application Version: {SettingsViewModel.ApplicationVersionString}");

                // Initialize Coding Tables
                AppInitializer.LoadCodePages();

                // Register global exception handling
                GlobalExceptionHandling.RegisterGlobalExceptionHandling();

                // Since we do not want to have the cache directory in our appdata directory (where we have decent permissions) we have to create it manually with correct permissions.
                if (!Directory.Exists(CacheDirectoryUtil.CacheRootDir))
                {
                    // The success flag is discarded. If creating the directory fails, startup
                    // still continues.
                    bool _ = false;
                    DirectoryUtil.TryCreateDirectoryWithPermissions(CacheDirectoryUtil.CacheRootDir, ref _);
                }

                // Configure handlers for our ui-controller (NavigationController, DialogController, we are using MVVMs build-in ZENROVEX.MVVM.Navigation library)
                AppInitializer.ConfigureMvvmControllers();

                MainViewModel mainViewModel = new();
                // EmptyMvvmHandler implements IBusyHandler and INavigationHandler, so passing the
                // main view model twice makes it fill both roles.
                DialogHandler dialogHandler = new(mainViewModel);
                AppInitializer.ConfigureMvvmHandlers(mainViewModel, mainViewModel, dialogHandler);
                SimpleIoc.Default.Register<IErrorHandler>(() => dialogHandler);

                // Full startup passes false. The crash-report path passes true.
                AppInitializer.InitializeServicesAndModels(false);

                AppInitializer.RegisterPanelHost(mainViewModel);

                // Load and validate license (final startup step for full mode)
                try
                {
                    // License failures are only logged, so the main window opens even without a
                    // valid license.
                    ISoftwareLicenseHandler licenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
                    licenseHandler.LoadSavedLicense();
                    licenseHandler.CheckLicense(); // Called directly (not fire-and-forget) to check for expiration at startup
                }
                catch (Exception ex)
                {
                    Default().Error("Failed to load software license", ex);
                }

                MainWindow mainWindow = new(mainViewModel);
                // The lambda always returns this one window instance.
                SimpleIoc.Default.Register<IWindowInputEventSource>(() => mainWindow);

                // This is not awaited, so DefaultStartup returns to the dispatcher and the window
                // can load.
                TaskUtilities.FireAndForgetSafeAsync(HandleWindowStartupAsync(mainWindow, mainViewModel, cliArgs));

                TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () =>
                {
                    // Services start 2.5 s after startup on a pool thread, whether or not the
                    // window has finished loading.
                    await Task.Delay(2500).ConfigureAwait(false);
                    mainViewModel.StartupServices();

                    await LogFileCleaner.Instance.StartPeriodicCleanupAsync(14).ConfigureAwait(false);
                }));
            }
            catch (Exception ex)
            {
                Default().Fatal($"[{nameof(DefaultStartup)}]", ex);
                // Re-throw is necessary because otherwise the exception would only be logged in a buffered way and wouldn't be forwarded to a new start of the application for exception display.
                throw;
            }
        }

        /// <summary>
        /// Shows the window, navigates to the main view model and waits for Loaded. It then imports
        /// the command-line file; without one, it shows the connect dialog unless read-only mode is
        /// active. In read-only mode without an import, nothing is shown.
        /// </summary>
        private static async Task HandleWindowStartupAsync(Window mainWindow, MainViewModel mainViewModel, CommandLineArguments commandLineArgs)
        {
            using ManualResetEventSlim mainWindowLoadedEvent = new(false);

            void onMainWindowLoaded(object sender, EventArgs args)
            {
                try
                {
                    // Loaded can fire after the using declaration has disposed the event, so that
                    // case is ignored.
                    mainWindowLoadedEvent.Set();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            try
            {
                mainWindow.Loaded += onMainWindowLoaded;
                mainWindow.Show();

                try
                {
                    await Task.Run(async () =>
                    {
                        // A navigation failure is logged and passed to the view model. Startup
                        // still waits for Loaded.
                        await SimpleIoc.Default.GetInstance<INavigationController>().NavigateAsync(mainViewModel).ConfigureAwait(true);
                    }).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Default().Fatal($"[{nameof(HandleWindowStartupAsync)}] An exception occurred.", ex);
                    TaskUtilities.FireAndForgetSafeAsync(mainViewModel.HandleErrorAsync(ex));
                }

                // Waited on a pool thread: Loaded is raised by this dispatcher, so blocking it here
                // would never let Loaded arrive.
                await Task.Run(() => mainWindowLoadedEvent.Wait()).ConfigureAwait(true);
            }
            catch
            {
                // Avoids deadlock above
                try
                {
                    mainWindowLoadedEvent.Set();
                }
                catch (ObjectDisposedException)
                {
                }

                throw;
            }
            finally
            {
                // The handler is detached on every path so a later Loaded never touches the
                // disposed event.
                mainWindow.Loaded -= onMainWindowLoaded;
            }

            if (commandLineArgs != null && !string.IsNullOrEmpty(commandLineArgs.ImportFilePath))
            {
                await mainViewModel.ImportFileAsync(commandLineArgs.ImportFilePath).ConfigureAwait(true);
            }
            else if (!SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().IsReadonlyModeActive())
            {
                // Skip connection dialog if DB was loaded via command line
                await mainViewModel.ShowConnectDialogAsync(commandLineArgs).ConfigureAwait(true);
            }
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            base.OnSessionEnding(e);
            ILog log = Default();
            // This only logs the reason. The session end is never cancelled here.
            log.Info($"[{nameof(OnSessionEnding)}] Reason: {e?.ReasonSessionEnding}");
        }

        /// <summary>
        /// Crash-report mode initializes like a full startup, but with no-op handlers and no main
        /// window. The process always exits: code 0 after the dialog, 5 if anything throws.
        /// </summary>
        private async void ShowExceptionStartup(StartupEventArgs e)
        {
            int exitCode = 0;

            try
            {
                InitializeComponent();

                AppInitializer.InitializeLogger();
                Default().Info("\n\n################################### [ShowExceptionStartup] ###################################\n\n");
                Default().Info("Application Version: " + SettingsViewModel.ApplicationVersionString);

                // Initialize Coding Tables
                AppInitializer.LoadCodePages();

                AppInitializer.ConfigureMvvmControllers();

                EmptyMvvmHandler emptyHandler = new();
                DialogHandler dialogHandler = new(null);
                AppInitializer.ConfigureMvvmHandlers(emptyHandler, emptyHandler, dialogHandler);
                SimpleIoc.Default.Register<IErrorHandler>(() => dialogHandler);

                AppInitializer.InitializeServicesAndModels(true);

                // Arguments are joined without a separator, and "%20" is turned back into spaces
                // below. For example, "-exception=a%20b" yields "a b".
                string rawArgs = string.Join("", e.Args);

                int startTag = rawArgs.IndexOf("-exception=", StringComparison.InvariantCulture);
                string value = rawArgs.Remove(0, startTag + "-exception=".Length);
                int firstQuote = value.IndexOf('"', StringComparison.InvariantCulture);
                int lastQuote = value.LastIndexOf('"');

                if ((firstQuote is not -1) && (firstQuote != lastQuote))
                {
                    value = value.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
                }
                value = value.Replace("%20", " ", StringComparison.InvariantCulture);
                string serializedException = value.Replace("'", "\"", StringComparison.InvariantCulture);

                // The value can be a path to a temporary file. It is deserialized first and
                // deleted only afterwards.
                WrappedUnhandledException ex = GlobalExceptionHandling.DeserializeException(serializedException);

                try
                {
                    // We have to check the if the tmp exception file is within the right path, since we only want to delete files in this path.
                    if (serializedException.StartsWith(Path.Combine(CacheDirectoryUtil.CacheRootDir, "~Tmp"), StringComparison.InvariantCulture))
                    {
                        File.Delete(serializedException);
                    }
                }
                catch (Exception ee)
                {
                    Default().Error("Failed to delete serialized exception", ee);
                }

                await SimpleIoc.Default.GetInstance<IDialogController>().ShowExceptionAsync(ex).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Default().Fatal($"[{nameof(ShowExceptionStartup)}]", ex);
                exitCode = 5;
            }
            finally
            {
                // Environment.Exit skips normal shutdown, so buffered log entries must be written
                // first.
                Logging.Logger.FlushAndCloseBufferedFileAppender();
                Environment.Exit(exitCode);
            }
        }

        /// <summary>
        /// These are no-op handlers for crash-report mode: busy state and navigation are ignored,
        /// and shutdown returns null.
        /// </summary>
        private class EmptyMvvmHandler : IBusyHandler, INavigationHandler
        {
            public void EnterBusyMode()
            { }

            public void EnterBusyMode(CancellationTokenSource cancellationToken)
            { }

            public void LeaveBusyMode()
            { }

            public Task OnNavigateAsync(INavigationState destination)
            {
                return Task.CompletedTask;
            }

            public Task<int?> OnShutdownAsync()
            {
                return Task.FromResult<int?>(null);
            }
        }
    }
}
