/*
 * Declares how received IModelApiMessage responses are read back into domain data. Each reader
 * returns a Result that reports the outcome, and passes its data through out parameters. A DTO
 * converter is supplied through SetDtoConverter.
 */
using System;
using System.Collections.Generic;

using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

using ErrorEntryKey = Communication.Common.Api.Requests.Errors.ErrorEntryKey;
using Result = Communication.REST.ModelApi.Protocol.Shared.Dto.Result;

namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    internal interface IMessageInterpreter
    {
        void SetDtoConverter(Data.Shared.IModelApiDtoConverter dtoConverter);

        /// <summary>
        /// Turns the long Timestamp that every IModelApiMessage carries into a DateTime.
        /// </summary>
        DateTime ConvertTimestamp(in long timestamp);

        /// <summary>
        /// Takes a TextId-to-string dictionary of the same type that GetLanguageFile produces, so
        /// the language file has to be obtained before the UI structure can be interpreted.
        /// </summary>
        Result GetUiStructure(IModelApiMessage uiStructureMessage, IReadOnlyDictionary<TextId, string> languageFile, out UiStructure uiStructure);

        Result GetLanguageFile(IModelApiMessage langFileMessage, out IReadOnlyDictionary<TextId, string> languageFile);

        Result GetChangedUser(IModelApiMessage changeUserMessage, out User user, out LoginFailureReason loginFailureReason);

        Result GetValues(IModelApiMessage valuesMessage, out IReadOnlyList<IValue> values);

        /// <summary>
        /// Unlike the other readers, this one needs the original request as well as the response,
        /// so the set-value request message has to be kept until its response is checked.
        /// </summary>
        Result VerifySetValuesResponse(IModelApiMessage responseMessage, IModelApiMessage requestMessage);

        Result GetCustomerInformation(IModelApiMessage responseMessage, out CustomerInformation customerInformation);

        /// <summary>
        /// The number of entries in the whole history comes back separately as historySize, apart
        /// from the returned entries.
        /// </summary>
        Result GetErrorLogs(IModelApiMessage errorLogsMessage, out IReadOnlyCollection<ErrorLogEntry> errorLogs, out int historySize);

        Result GetAcknowledgeErrorResult(IModelApiMessage acknowledgeResponse, out bool wasAcknowledged);

        Result GetResetForcedValuesResult(IModelApiMessage resetForcedValuesResponse);

        Result GetSystemConfiguration(IModelApiMessage getSystemConfigResponse, out ISystemConfiguration systemConfiguration);

        Result GetSetSystemConfigurationResult(IModelApiMessage setSystemConfigResponse);
    }
}
