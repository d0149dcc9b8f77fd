/*
 * Combines the separate results of importing a configuration, a trend and error logs from one
 * source into a single ImportResult. Callers fill the nested Builder in any order and call Build,
 * which goes through Create. Create first checks that each part the data source info claims to
 * contain was imported successfully. It then derives one result code and takes the UI structure
 * and language file from the first part that has them, in the order configuration, trend, error
 * logs. A failure result can be built without data source info as long as an exception is set,
 * because the check then stops early.
 */
using System;
using System.Collections.Generic;

using Common.Util;
using Communication.Common.Data.Text;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Diagnosis.Errors.IO;
using Visualization.App.Model.TrendSystem.IO.Import;

namespace Visualization.App.Model.SystemConfiguration.IO
{
    internal class MultiImportResults : ImportResult
    {
        /// <summary>
        /// Each part is null when that kind of data was not imported; the setters are init-only, so
        /// the parts are fixed once Create's object initializer has run.
        /// </summary>
        public SystemConfigurationImportResult? ConfigurationImportResult { get; init; }
        public TrendImportResult? TrendImportResult { get; init; }
        public ErrorLogsImportResult? ErrorLogsImportResult { get; init; }

        // Factory method
        private MultiImportResults(ImportResultCode resultCode, ImportedDataSourceInfo dataSourceInfo, Exception? exception = null)
            : base(resultCode, dataSourceInfo, exception)
        {

        }

        /// <summary>
        /// Verification runs before construction, so a mismatched combination throws
        /// ArgumentException instead of producing a result whose parts contradict the data source
        /// info.
        /// </summary>
        private static MultiImportResults Create(
            ImportedDataSourceInfo dataSourceInfo, 
            SystemConfigurationImportResult? configResult, 
            TrendImportResult? trendResult,
            ErrorLogsImportResult? errorLogsImportResult,
            Exception? exception = null
        ) {
            VerifyArguments(dataSourceInfo, configResult, trendResult, errorLogsImportResult, exception);

            return new MultiImportResults(GetImportResultCode(configResult, trendResult, errorLogsImportResult), dataSourceInfo, exception)
            {
                ConfigurationImportResult = configResult,
                TrendImportResult = trendResult,
                ErrorLogsImportResult = errorLogsImportResult,

                // in case of errors these values can never be used
                UiStructure = GetUiStructure(configResult, trendResult, errorLogsImportResult),
                IncludedLanguageFile = GetLanguageFile(configResult, trendResult, errorLogsImportResult),
            };
        }

        private static void VerifyArguments(
            ImportedDataSourceInfo dataSourceInfo, 
            SystemConfigurationImportResult? configResult, 
            TrendImportResult? trendResult,
            ErrorLogsImportResult? errorLogsImportResult,
            Exception? ex
        ) {
            // A missing data source info is accepted only when an exception is given; on that
            // failure path nothing else is checked, since the flags below cannot be read.
            if (dataSourceInfo == null)
            {
                if (ex != null) return;
                throw new ArgumentNullException(nameof(dataSourceInfo));
            }

            // Each Has flag requires the matching part to be present and successful; a part may
            // still be present when its flag is false, because only the flagged direction is
            // checked.
            if (dataSourceInfo.HasConfiguration)
            {
                if (configResult is null || !configResult.WasSuccessful)
                {
                    throw new ArgumentException(
                        $"Data source info did not match with the further arguments. Config import result code: {configResult?.ResultCode}", 
                        nameof(configResult)
                    );
                }
            }

            if (dataSourceInfo.HasTrend)
            {
                if (trendResult is null || !trendResult.WasSuccessful)
                {
                    throw new ArgumentException(
                        $"Data source info did not match with the further arguments. Trend import result code: {trendResult?.ResultCode}", 
                        nameof(trendResult)
                    );
                }
            }

            if (dataSourceInfo.HasErrorLogs)
            {
                if (errorLogsImportResult is null || !errorLogsImportResult.WasSuccessful)
                {
                    throw new ArgumentException(
                        $"Data source info did not match with the further arguments. Error logs import result code: {errorLogsImportResult?.ResultCode}", 
                        nameof(errorLogsImportResult)
                    );
                }
            }
        }

        private static ImportResultCode GetImportResultCode(
                SystemConfigurationImportResult? configResult, 
                TrendImportResult? trendResult,
                ErrorLogsImportResult? errorLogsResult
            )
        {
            // Starting from UnknownError means that with all three parts null the combined code is
            // UnknownError.
            ImportResultCode resultCode = ImportResultCode.UnknownError;

            if (configResult != null)
            {
                resultCode = configResult.ResultCode;
            }

            // A later part replaces the code only while it is not Success. A successful config
            // hides any trend or error log failure. A failed config with code A followed by a
            // failed trend with code B yields B. A null config followed by a successful trend
            // yields Success.
            if (resultCode != ImportResultCode.Success && trendResult != null)
            {
                resultCode = trendResult.ResultCode;
            }

            if (resultCode != ImportResultCode.Success && errorLogsResult != null)
            {
                resultCode = errorLogsResult.ResultCode;
            }

            return resultCode;
        }

        private static UiStructure? GetUiStructure(
                SystemConfigurationImportResult? configResult, 
                TrendImportResult? trendResult, 
                ErrorLogsImportResult? errorLogsImportResult
            )
        {
            // Returns the UI structure of the first part that has one, checking configuration,
            // then trend, then error logs; null when none has one.
            if (configResult?.UiStructure != null)
            {
                return configResult.UiStructure;
            }

            if (trendResult?.UiStructure != null)
            {
                return trendResult.UiStructure;
            }

            if (errorLogsImportResult?.UiStructure != null)
            {
                return errorLogsImportResult.UiStructure;
            }

            return null;
        }

        private static IReadOnlyDictionary<TextId, string>? GetLanguageFile(
                SystemConfigurationImportResult? configResult,
                TrendImportResult? trendResult,
                ErrorLogsImportResult? errorLogsImportResult
            )
        {
            // Same precedence as GetUiStructure: the configuration's language file wins over the
            // trend's, which wins over the error logs'.
            if (configResult?.IncludedLanguageFile != null)
            {
                return configResult.IncludedLanguageFile;
            }

            if (trendResult?.IncludedLanguageFile != null)
            {
                return trendResult.IncludedLanguageFile;
            }

            if (errorLogsImportResult?.IncludedLanguageFile != null)
            {
                return errorLogsImportResult.IncludedLanguageFile;
            }

            return null;
        }

        // Builder
        internal class Builder
        {
            /// <summary>
            /// All fields start null and each setter overwrites its field, so the last call for a
            /// part wins and parts never set stay null.
            /// </summary>
            private ImportedDataSourceInfo? _dataSourceInfo;

            private SystemConfigurationImportResult? _configImportResult;
            private TrendImportResult? _trendImportResult;
            private ErrorLogsImportResult? _errorLogsImportResult;

            private Exception? _exception;

            public Builder SetDataSourceInfo(ImportedDataSourceInfo info)
            {
                _dataSourceInfo = info;
                return this;
            }

            public Builder SetException(Exception exception)
            {
                _exception = exception;
                return this;
            }

            public Builder SetConfigurationImportResult(SystemConfigurationImportResult result)
            {
                _configImportResult = result;
                return this;
            }

            public Builder SetTrendImportResult(TrendImportResult result)
            {
                _trendImportResult = result;
                return this;
            }

            public Builder SetErrorLogsImportResult(ErrorLogsImportResult result)
            {
                _errorLogsImportResult = result;
                return this;
            }

            /// <summary>
            /// Build does no checks of its own; Create's verification throws here, for example
            /// ArgumentNullException when neither data source info nor an exception was set.
            /// </summary>
            public MultiImportResults Build()
            {
                return MultiImportResults.Create(
                    _dataSourceInfo, 
                    _configImportResult, 
                    _trendImportResult,
                    _errorLogsImportResult,
                    _exception
                );
            }
        }
    }
}
