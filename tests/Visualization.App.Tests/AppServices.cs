/*
 * Registers the app's services and models in SimpleIoc.Default once per process and hands them to
 * tests. Get forces the one-time registration through a Lazy and then resolves from the container.
 * Every test class therefore shares the same container instances. The assembly attribute turns off
 * parallel test runs so classes don't use those shared instances at the same time. WaitUntilAsync
 * is the shared polling helper.
 */
using Common.Licensing;
using Common.Localization;
using Common.Util;
using Communication.Common.Caching;
using Communication.Common.Values.Service;
using Communication.Manager;
using Facility.Db.Client.Queue;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Progress;
using Visualization.App.Model.Components;
using Visualization.App.Model.Connections;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.Model.Settings;
using Visualization.App.Model.SystemConfiguration;
using Visualization.App.Model.SystemSchema;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Manager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Visualization.App.Tests;

/// <summary>
/// Registers the app's services and models in the container as AppInitializer does at start-up (AppInitializer itself
/// comes in with the view models); the ones that show dialogs are left out.
/// </summary>
internal static class AppServices
{
    /// <summary>
    /// With Lazy's default thread-safe mode, RegisterAll runs at most once, even if the first Get
    /// calls race.
    /// </summary>
    private static readonly Lazy<bool> Registered = new(RegisterAll);

    /// <summary>
    /// The same instance is registered as IAutoTrendExportManager, so tests can inspect the sources
    /// it received.
    /// </summary>
    public static AutoExportRecorder AutoExport { get; } = new();

    public static T Get<T>() where T : class
    {
        // Reading Value triggers registration on the first call only.
        _ = Registered.Value;
        return SimpleIoc.Default.GetInstance<T>();
    }

    /// <summary>
    /// Polls the condition for up to 20 s.
    /// </summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition)
    {
        // The condition is checked before each delay; the deadline is only tested after a failed
        // check, using local time.
        for (var deadline = DateTime.Now.AddSeconds(20); !condition(); await Task.Delay(100))
        {
            if (DateTime.Now > deadline)
            {
                return false;
            }
        }

        return true;
    }

    private static bool RegisterAll()
    {
        var ioc = SimpleIoc.Default;
        // The true argument asks SimpleIoc to create the instance immediately at registration.
        ioc.Register<IBoilerConnectionsManager>(() => new BoilerConnectionsManager(), true);
        ioc.Register<IDataSourceManager>(() => new DataSourceManager());
        // Resolved once here, so the language manager and settings model receive the same data
        // source manager.
        var dataSourceManager = ioc.GetInstance<IDataSourceManager>();
        ioc.Register<ILanguageManager>(() => new LanguageManager(dataSourceManager), true);
        // ViewLocalizationManager.Initialize builds a WPF XmlLanguage, which does not load here
        ioc.Register<ILocalizedTexts>(() => ViewLocalizationManager.Instance);
        ioc.Register<ILicensedFeaturesHandler>(() => new LicensedFeaturesHandler());
        // Must follow the handler's registration, because it resolves the handler from the
        // container.
        ViewFeatureManager.Instance.Initialize(ioc.GetInstance<ILicensedFeaturesHandler>());
        ioc.Register<ISoftwareLicenseHandler>(() => new SoftwareLicenseHandler());
        ioc.Register<IBackgroundTaskProgressReporter>(() => new BackgroundTaskProgressReporter());
        // AutoTrendExportManager comes in with the view models: a recorder takes the sources the trend model hands it
        ioc.Register<IAutoTrendExportManager>(() => AutoExport);
        ioc.Register<IValueConversionUtil>(() => ValueConversionUtilProxy.Instance);
        // The queue database sits under the cache root directory.
        string queueFile = Path.Combine(CacheDirectoryUtil.CacheRootDir, "fdb.db");
        ioc.Register<IRequestQueue>(() => new RequestQueue(new LiteDbConnectionString(queueFile, false, true, "DB_PASSWORD_PLACEHOLDER")));

        ioc.Register<IConnectionEntriesModel>(() => new ConnectionEntriesModel(), true);
        ioc.Register<ITrendModel>(() => new TrendModel(), true);
        ioc.Register<IProtocolMetaDataModel>(() => new ProtocolMetaDataModel(null));
        ioc.Register<IComponentsModel>(() => new ComponentsModel());
        ioc.Register<ISettingsModel>(() => new SettingsModel(dataSourceManager));
        ioc.Register<ISystemSchemaModel>(() => new SystemSchemaModel(), true);
        ioc.Register<IErrorLogsModel>(() => new ErrorLogsModel(), true);
        ioc.Register<ISystemConfigurationModel>(() => new SystemConfigurationModel());
        return true;
    }
}
