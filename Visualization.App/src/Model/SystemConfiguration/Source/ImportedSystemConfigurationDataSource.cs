/*
 * Wraps a configuration that was already read from a file as a data source, so imported
 * configurations are served through the same interface as live ones. The constructor fixes the
 * source's category from the configuration's type, and later reads simply hand back the stored
 * object.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Common;
using Communication.Common.Data.Configuration;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.SystemConfiguration.Source
{
    internal class ImportedSystemConfigurationDataSource : ISystemConfigurationDataSource, IImportedDataSource
    {
        private readonly ISystemConfiguration _configurationFile;

        public ImportedSystemConfigurationDataSource(
            ImportedDataSourceInfo dataSourceInfo, 
            ISystemConfiguration configurationFile
        ) {
            DataSourceInfo = dataSourceInfo
               ?? throw new ArgumentNullException(nameof(dataSourceInfo));

            _configurationFile = configurationFile
                ?? throw new ArgumentNullException(nameof(configurationFile));

            // Cfg maps to ConfigurationCfg, Ibn to ConfigurationIbn and Ibnz to
            // MultiDataSourceArchive; any other type throws NotSupportedException, so construction
            // fails instead of yielding a source without a category.
            DataSourceCategory = _configurationFile.Type switch
            {
                ISystemConfiguration.ConfigurationType.Cfg =>
                    ImportedDataSourceInfo.Category.ConfigurationCfg,

                ISystemConfiguration.ConfigurationType.Ibn =>
                    ImportedDataSourceInfo.Category.ConfigurationIbn,

                ISystemConfiguration.ConfigurationType.Ibnz =>
                    ImportedDataSourceInfo.Category.MultiDataSourceArchive,

                _ => throw new NotSupportedException($"File type '{_configurationFile.Type}' is not supported or not implemented yet.")
            };
        }

        AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;

        public ImportedDataSourceInfo.Category DataSourceCategory { get; }
        public ImportedDataSourceInfo DataSourceInfo { get; }

        public Task<ISystemConfiguration> GetSystemConfigurationAsync(CancellationToken cancellationToken)
        {
            // Returns an already completed task holding the same configuration instance on every
            // call; no I/O happens and the token is not consulted.
            return Task.FromResult(_configurationFile);
        }

    }
}
