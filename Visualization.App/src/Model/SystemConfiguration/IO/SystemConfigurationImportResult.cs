/*
 * Carries the outcome of a system configuration import: the result code, data source info and
 * exception held by the ImportResult base, plus the imported configuration. Error and exception
 * results are built with a null data source info and leave Configuration null. FromSuccess demands
 * a non-null data source info and configuration, and can also attach a UI structure and a language
 * file. The static factories hide the base ones, so callers get this subtype back.
 */
using System;
using System.Collections.Generic;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.Model.Common.ImportExport;
using Communication.Common.Data.Configuration;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.Common.Data.Text;

namespace Visualization.App.Model.SystemConfiguration.IO
{
    /// <summary>
    /// The result of a system configruation import.
    /// </summary>
    internal class SystemConfigurationImportResult : ImportResult
    {
        public ISystemConfiguration Configuration { get; }
        public ISystemConfiguration.ConfigurationType? ConfigurationType
        {
            // Null for error results, since only the success constructor assigns Configuration.
            get { return Configuration?.Type; }
        }

        /// <summary>
        /// Used for failures; Configuration is not assigned here and stays null.
        /// </summary>
        protected SystemConfigurationImportResult(ImportResultCode resultCode, ImportedDataSourceInfo dataSourceInfo, Exception? exception = null)
            : base (resultCode, dataSourceInfo, exception)
        { }

        private SystemConfigurationImportResult(ImportedDataSourceInfo dataSourceInfo, ISystemConfiguration configuration)
            : base (ImportResultCode.Success, dataSourceInfo)
        {
            // Rejects a null configuration even if a caller bypasses the checks in FromSuccess, so
            // a success result never lacks a configuration.
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }
        
        /// <inheritdoc cref="ImportResult.FromError" />
        public static new SystemConfigurationImportResult FromError(ImportResultCode errorCode, Exception? exception)
        {
            // A Success code here would yield a result that claims success without a
            // configuration, so it is refused.
            if (errorCode == ImportResultCode.Success)
            {
                throw new ArgumentException("Creating an error import result with result code success is invalid!", nameof(errorCode));
            }
            return new SystemConfigurationImportResult(errorCode, (ImportedDataSourceInfo)null!, exception);
        }

        /// <inheritdoc cref="ImportResult.FromException" />
        public static new SystemConfigurationImportResult FromException(Exception exception)
        {
            // The base factory is used only to map the exception to a result code; its result is
            // discarded and rebuilt as this type with the same exception.
            var importResult = ImportResult.FromException(exception);
            return new SystemConfigurationImportResult(importResult.ResultCode, (ImportedDataSourceInfo)null!, exception);
        }

        /// <summary>
        /// Creates a success result.
        /// </summary>
        /// <param name="dataSourceInfo">Imported data source info.</param>
        /// <param name="configuration">Imported configuration.</param>
        /// <param name="uiStructure">Optional UI structure or null.</param>
        /// <returns>A success result.</returns>
        public static SystemConfigurationImportResult FromSuccess(ImportedDataSourceInfo dataSourceInfo, ISystemConfiguration configuration, UiStructure? uiStructure = null, IReadOnlyDictionary<TextId, string>? languageFile = null)
        {
            // Both checks run before construction, so a failed call throws ArgumentNullException
            // naming the missing argument and creates no result.
            if (dataSourceInfo == null)
            {
                throw new ArgumentNullException(nameof(dataSourceInfo), "Cannot create a success import result without a provided data source info!");
            }
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration), "Cannot create a success import result without a imported configuration!");
            }
            // UiStructure and IncludedLanguageFile are set after construction and stay null when
            // the optional parameters are omitted.
            return new SystemConfigurationImportResult(dataSourceInfo, configuration)
            {
                UiStructure = uiStructure,
                IncludedLanguageFile = languageFile
            };
        }
    }
}
