using System.IO;
using System.Linq;
using Common;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Settings;
using System.Xml.Linq;
using System.Xml.Serialization;
using Visualization.App.Model.TrendSystem.Config.Tabs;

namespace Visualization.App.Model.TrendSystem.Config.Util
{
    /// <summary>
    /// Reads and writes trend tab configurations as XML (configuration files and the block embedded in
    /// trend CSV exports).
    /// </summary>
    internal static class TrendConfigurationUtil
    {
        private const string DEFAULT_TAB_NAME = "Trend";

        private static readonly XmlSerializer SERIALIZER = new XmlSerializer(typeof(TrendTabConfiguration));

        public static string GetDefaultTabName() => DEFAULT_TAB_NAME;

        /// <summary>
        /// The template directory for the source's controller: the controller's folder (LTC3200 also
        /// for an unknown controller, SPS4000, LTC5000) below the configured templates directory, or
        /// that directory itself for other controllers, as the template watcher lists them.
        /// </summary>
        public static string GetDefaultConfigurationDirectory(AbstractDataSourceInfo sourceInfo, bool createIfNotExists)
        {
            var baseDirectory = SimpleIoc.Default.GetInstance<ISettingsModel>().AppSettings.TrendSystemSettings.DefaultTrendConfigurationsDirectory;
            BoilerControllerType? controllerType = sourceInfo switch
            {
                LiveDataSourceInfo info => info.CacheKey.ControllerType,
                ImportedDataSourceInfo import => import.FileHeader?.ControllerType,
                _ => null,
            };
            var directory = controllerType switch
            {
                BoilerControllerType.Unknown or BoilerControllerType.LTC3200 => Path.Combine(baseDirectory, "LTC3200"),
                BoilerControllerType.SPS4000 => Path.Combine(baseDirectory, "SPS4000"),
                BoilerControllerType.LTC5000 => Path.Combine(baseDirectory, "LTC5000"),
                _ => baseDirectory,
            };

            if (createIfNotExists && !Directory.Exists(directory))
            {
                Logging.DirectoryUtil.TryCreateDirectoryWithPermissions(directory, out _);
            }

            return directory;
        }

        /// <summary>
        /// Writes the configuration with the given tab name; without source IDs the lines carry only
        /// their value IDs (the source is the file they are embedded in).
        /// </summary>
        public static XDocument GetXDocument(TrendTabConfiguration configuration, string tabName, bool withSourceIds)
        {
            var copy = (TrendTabConfiguration)configuration.Clone();
            copy.TabName = tabName;
            if (!withSourceIds)
            {
                copy.LineConfigurations.ForEach(x => x.SourceId = null);
            }

            var document = new XDocument();
            using (var writer = document.CreateWriter())
            {
                SERIALIZER.Serialize(writer, copy);
            }

            return document;
        }

        /// <summary>
        /// Reads a configuration written by <see cref="GetXDocument"/>. With ignoreSourceIds the
        /// source IDs of the lines are dropped, so the caller can assign its own source.
        /// </summary>
        /// <exception cref="InvalidDataException">The document holds no trend tab configuration.</exception>
        public static TrendTabConfiguration FromXDocument(XDocument document, out string tabName, bool ignoreSourceIds)
        {
            TrendTabConfiguration configuration;
            using (var reader = document.CreateReader())
            {
                configuration = SERIALIZER.CanDeserialize(reader)
                    ? (TrendTabConfiguration)SERIALIZER.Deserialize(reader)
                    : throw new InvalidDataException("The document is not a trend tab configuration.");
            }

            configuration.LineConfigurations = configuration.LineConfigurations
                .Where(x => !string.IsNullOrEmpty(x.ValueId))
                .ToList();
            if (ignoreSourceIds)
            {
                configuration.LineConfigurations.ForEach(x => x.SourceId = null);
            }

            tabName = configuration.TabName;
            return configuration;
        }
    }
}
