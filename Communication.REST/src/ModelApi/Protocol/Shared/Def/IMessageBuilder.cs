/*
 * Declares how outgoing requests are built as IModelApiMessage objects: UI structure, language
 * file, value reads and writes, user change, customer info, error logs and their acknowledgement,
 * forced-value reset, and system configuration reads and writes. The builder also holds a settable
 * ParticipantId and takes a DTO converter through SetDtoConverter.
 */
using System.Collections.Generic;

using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;
using Communication.Common.Data.Configuration;
using Communication.Common.Values;

namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    internal interface IMessageBuilder
    {
        public string ParticipantId { get; set; }
        
        void SetDtoConverter(Data.Shared.IModelApiDtoConverter dtoConverter);

        IModelApiMessage BuildGetUiStructureMessage();

        IModelApiMessage BuildGetLanguageFileMessage(Language language);

        IModelApiMessage BuildGetValuesMessage(IEnumerable<string> valueIds);

        IModelApiMessage BuildSetValueMessage(IValue value);

        IModelApiMessage BuildChangeUserMessage(LoginCredentials credentials);

        IModelApiMessage BuildGetCustomerInfoMessage();

        /// <summary>
        /// startIndex and endIndex mark the range of error log entries that the message requests.
        /// </summary>
        IModelApiMessage BuildGetErrorLogsMessage(int startIndex, int endIndex);

        IModelApiMessage BuildAcknowledgeErrorMessage(ErrorEntryKey errorKey);

        IModelApiMessage BuildResetForcedValuesMessage();

        IModelApiMessage BuildGetSystemConfigurationMessage();

        IModelApiMessage BuildSetSystemConfigurationMessage(ISystemConfiguration configuration);
    }
}
