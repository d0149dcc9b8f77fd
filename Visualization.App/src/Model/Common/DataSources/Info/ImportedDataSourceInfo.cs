using Common;
using System.IO;
using Communication.Common.Data.Configuration;
using log4net;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.DataSources.Info;

/// <summary>
/// An imported file (or archive) as a data source: what it holds, where it came from and when.
/// </summary>
internal class ImportedDataSourceInfo : AbstractDataSourceInfo
{
    /// <summary>
    /// What kind of file was imported.
    /// </summary>
    public enum Category
    {
        TrendRecording,
        ErrorLog,
        ConfigurationIbn,
        ConfigurationCfg,
        MultiDataSourceArchive,
    }

    public ImportedDataSourceInfo(string sourceId, Category category, DateTime importTimestamp,
        DateTime creationTimestamp, string filePath, FileHeader fileHeader)
        : base(sourceId, DataSourceType.Imported)
    {
        DataSourceCategory = category;
        ImportTimestamp = importTimestamp;
        CreationTimestamp = creationTimestamp;
        FilePath = filePath;
        FileHeader = fileHeader;
        // Single-file imports hold exactly their own kind; an archive's importer sets what it found.
        HasTrend = category == Category.TrendRecording;
        HasComponents = category == Category.TrendRecording;
        HasErrorLogs = category == Category.ErrorLog;
        HasConfiguration = category is Category.ConfigurationIbn or Category.ConfigurationCfg;
    }

    public Category DataSourceCategory { get; }

    public DateTime ImportTimestamp { get; }

    /// <summary>
    /// When the imported data was recorded or the file written.
    /// </summary>
    public DateTime CreationTimestamp { get; }

    public string FilePath { get; }

    public string FileName => string.IsNullOrEmpty(FilePath) ? string.Empty : Path.GetFileName(FilePath);

    public string Directory => string.IsNullOrEmpty(FilePath) ? string.Empty : Path.GetDirectoryName(FilePath);

    public FileHeader FileHeader { get; }

    public bool HasTrend { get; init; }

    public bool HasComponents { get; init; }

    public bool HasErrorLogs { get; init; }

    public bool HasConfiguration { get; init; }

    public ISystemConfiguration.ConfigurationType? ConfigurationType { get; init; }

    public override ILog GetLogger()
    {
        return Logging.Logger.Default();
    }
}
