/*
 * Carries the outcome of an error log import: the base ImportResult's code, data source info and
 * exception, plus the parsed entries. Instances are made only through the three factory methods,
 * which keep success and error results apart.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Diagnosis.Errors.IO
{
    internal class ErrorLogsImportResult : ImportResult
    {
        /// <summary>
        /// Error results use the constructor that leaves this at its default empty list, so callers
        /// can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<ErrorEntry> ErrorLogs { get; init; } = new List<ErrorEntry>();

        private ErrorLogsImportResult(ImportResultCode resultCode,
            ImportedDataSourceInfo dataSourceInfo,
            Exception exception,
            IReadOnlyList<ErrorEntry> errorLogs) :
            base(resultCode, dataSourceInfo, exception)
        {
            // A success result needs a non-null list, even an empty one.
            ErrorLogs = errorLogs ?? throw new ArgumentNullException(nameof(errorLogs));
        }

        private ErrorLogsImportResult(ImportResultCode resultCode,
            ImportedDataSourceInfo dataSourceInfo,
            Exception exception) :
            base(resultCode, dataSourceInfo, exception)
        {
        }

        public static ErrorLogsImportResult FromError(ImportResultCode errorCode, Exception exception)
        {
            // Rejects Success, so an error result never claims success without data source info.
            if (errorCode == ImportResultCode.Success)
            {
                throw new ArgumentException("Creating an error import result with result code success is invalid!", nameof(errorCode));
            }
            return new ErrorLogsImportResult(errorCode, null, exception);
        }

        public static ErrorLogsImportResult FromException(Exception exception)
        {
            // The result code is whatever the base ImportResult.FromException derives for this
            // exception.
            return new ErrorLogsImportResult(ImportResult.FromException(exception).ResultCode, null, exception);
        }

        public static ErrorLogsImportResult FromSuccess(ImportedDataSourceInfo dataSourceInfo, IReadOnlyList<ErrorEntry> errorLogs)
        {
            if (dataSourceInfo == null)
            {
                throw new ArgumentNullException(nameof(dataSourceInfo), "Cannot create a success import result without a provided data source info!");
            }
            return new ErrorLogsImportResult(ImportResultCode.Success, dataSourceInfo, null, errorLogs);
        }
    }
}
