/*
 * Groups the trend, error-entry and system-configuration sources from one archive under a single
 * imported source info, and fixes the category to a multi-source archive. The three parts are set
 * through init and may stay null.
 */
using System;
using Common.Util;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Diagnosis.Errors.Source;
using Visualization.App.Model.SystemConfiguration.Source;
using Visualization.App.Model.TrendSystem.Source;

namespace Visualization.App.Model.Common.DataSources;

internal class MultiImportedDataSource
    : IImportedDataSource, IDataSource
{
    public ImportedDataSourceInfo.Category DataSourceCategory =>
        ImportedDataSourceInfo.Category.MultiDataSourceArchive;

    public ImportedDataSourceInfo DataSourceInfo { get; }

    // ReSharper disable once IntroduceOptionalParameters.Global
    public MultiImportedDataSource(ImportedDataSourceInfo dataSourceInfo)
    {
        DataSourceInfo = dataSourceInfo;
    }
    
    public ITrendDataSource TrendDataSource { get; init; }
    
    public IErrorEntriesDataSource ErrorEntriesDataSource { get; init; }
    
    public ISystemConfigurationDataSource SystemConfigurationDataSource { get; init; }

    /// <summary>
    /// Each part is disposed only if it is set; the error and configuration parts only if they also
    /// implement IDisposable.
    /// </summary>
    public void Dispose()
    {
        TrendDataSource?.SafeDispose();
        (ErrorEntriesDataSource as IDisposable)?.SafeDispose();
        (SystemConfigurationDataSource as IDisposable)?.SafeDispose();
    }

    /// <summary>
    /// Exposes the same info, typed as its base class, through the IDataSource interface.
    /// </summary>
    AbstractDataSourceInfo IDataSource.DataSourceInfo => DataSourceInfo;
}
