/*
 * Declares the conversions between the back end's JSON payloads, held as IBaseModel objects, and
 * the common data types: command and event codes, login, language files, values, error logs and
 * system configuration. Because it extends ITemplateParser, one implementation also parses UI
 * structure templates, so both directions of the mapping for a protocol version sit behind a
 * single object.
 */
namespace Communication.REST.ModelApi.Data.Shared
{

    using Communication.Common.Api.Requests.Errors;
    using Communication.Common.Api.Requests.Login;
    using Communication.Common.Data;
    using Communication.Common.Data.Configuration;
    using Communication.Common.Data.Text;
    using Communication.Common.Values;
    using Communication.REST.Data;
    using Communication.REST.ModelApi.Protocol.Shared;
    using Communication.REST.ModelApi.Protocol.Shared.Dto;
    using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using Command = Protocol.Shared.ModelApiCommand;
    using Event = Protocol.Shared.ModelApiEvent;
    using ModelChange = Communication.REST.ModelApi.Protocol.v1_0_0.Messages.ModelChangesMessage.ModelChange;

    /// <summary>
    /// Interface for converting json properties to common view models and command codes and vice versa.
    /// </summary>
    internal interface IModelApiDtoConverter : ITemplateParser
    {

        IBaseModel FromJson(JObject json);

        /// <summary>
        /// GetCommandCode and GetCommand form a pair, one turning a command into its integer code
        /// and the other turning a code back into a command.
        /// </summary>
        int GetCommandCode(Command command);

        Command GetCommand(int commandCode);

        /// <summary>
        /// The payload parameter defaults to null, so a caller may build an event from just its
        /// code and timestamp.
        /// </summary>
        Event GetEvent(int eventCode, DateTime eventTimestamp, IReadOnlyList<IBaseModel> payload = null);

        IBaseModel ToFilePayload(byte[] fileBytes, string fileName);

        BoilerType GetBoilerType(int productCode);

        IBaseModel ToLanguageFileRequestPayload(Language language);

        IReadOnlyDictionary<TextId, string> ToLanguageFile(IBaseModel baseModel);

        IBaseModel ToChangeUserRequestPayload(LoginCredentials credentials);

        User ToUser(IBaseModel baseModel);

        LoginFailureReason GetLoginStatus(IBaseModel baseModel);

        IEnumerable<IBaseModel> ToBaseModel(IValue value);

        IEnumerable<PropertyValue> ToValueProperties(IValue value);

        IEnumerable<IValue> ParseValueUpdates(IEnumerable<ModelChange> modelChanges);

        IBaseModel ToGetErrorLogsPayload(int start, int end);

        /// <summary>
        /// Besides the returned entries, the total history size comes back through the out
        /// parameter, where it can be set against the start and end given to ToGetErrorLogsPayload.
        /// </summary>
        IReadOnlyCollection<ErrorLogEntry> ToErrorLogs(IBaseModel errorLogsPayload, out int historySize);

        IBaseModel ToAcknowledgeErrorPayload(ErrorEntryKey errorKey);

        ISystemConfiguration ToSystemConfiguration(IBaseModel configPayload);

        void UpdateCustomerProperties(ValueReferencesCache valueReferences, UiStructure uiStructure);

    }

}
