/*
 * Declares what each version-specific parser provides: its protocol Version, an asynchronous
 * initialization returning a bool, and parsing of language files, UI structure templates, export
 * metadata and error logs from JSON.
 */
namespace Communication.REST.ModelApi.Data.Shared
{

    using Communication.Common.Api.Requests.Errors;
    using Communication.Common.Data.Text;
    using Communication.REST.ModelApi.Data.Shared.Dto;
    using Communication.REST.ModelApi.Protocol.Shared.Dto;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Interface which every TemplateParser of a specific version has to implement.
    /// </summary>
    public interface ITemplateParser
    {

        Version Version
        {
            get;
        }

        Task<bool> InitializeAsync();

        IReadOnlyDictionary<TextId, string> ToLanguageFile(string languageFileJson);

        bool ValidateUiTemplateJson(JObject uiStructure);

        /// <summary>
        /// The languageFile argument has the same type that ToLanguageFile returns, so that result
        /// can be passed straight in.
        /// </summary>
        UiStructure ParseUiStructureJson(JObject uiStructure, DateTime valuesTimestamp, IReadOnlyDictionary<TextId, string> languageFile);

        FileExportMetaData ParseExportMetaData(JObject metaDataJson);

        List<ErrorLogEntry> ParseErrorLogs(JObject errorLogsJson);

    }

}
