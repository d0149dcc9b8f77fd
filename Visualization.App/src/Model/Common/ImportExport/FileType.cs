/*
 * Lists the import and export file kinds, numbered 0 to 4 in declared order.
 */
namespace Visualization.App.Model.Common.ImportExport;

public enum FileType {
    TrendRecording,
    ErrorLog,
    SystemConfigurationIbn,
    SystemConfigurationIbnZipArchive,
    SystemConfigurationCfg
}
