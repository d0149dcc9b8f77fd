/*
 * Declares a parser that turns an error log file path into an import result.
 */
using Common.BoilerErrors;

namespace Visualization.App.Model.Diagnosis.Errors.IO;

interface IErrorLogImporter {
    ErrorLogsImportResult Parse(string filePath);
}
