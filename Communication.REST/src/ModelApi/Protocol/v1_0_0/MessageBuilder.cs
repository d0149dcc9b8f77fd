using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;
using Communication.Common.Data.Configuration;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.REST.Data;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;

namespace Communication.REST.ModelApi.Protocol.v1_0_0
{
    /// <summary>
    /// Builds the requests of protocol version 1.0.0: commands go out as custom messages carrying
    /// the command code of the DTO converter, value reads as model IDs, value writes as
    /// properties (or as models for values that have no property form).
    /// </summary>
    internal class MessageBuilder : IMessageBuilder
    {
        private IModelApiDtoConverter? _dtoConverter;

        public string ParticipantId { get; set; }

        public void SetDtoConverter(IModelApiDtoConverter dtoConverter)
        {
            _dtoConverter = dtoConverter;
        }

        public IModelApiMessage BuildGetUiStructureMessage() => BuildCommand(ModelApiCommand.GetUiStructure);

        public IModelApiMessage BuildGetLanguageFileMessage(Language language) =>
            BuildCommand(ModelApiCommand.GetLanguageFile, EnsureDtoConverter().ToLanguageFileRequestPayload(language));

        public IModelApiMessage BuildGetValuesMessage(IEnumerable<string> valueIds) =>
            new ModelIdsMessage(MessageCode.Get, NewMessageId(), ParticipantId, valueIds.ToList());

        public IModelApiMessage BuildSetValueMessage(IValue value)
        {
            var dc = EnsureDtoConverter();
            // Schedules and point arrays are written as whole models; every other value as the
            // properties that changed.
            if (value is TimeScheduleValue or PointArrayValue)
            {
                return new ModelsMessage(MessageCode.Set, NewMessageId(), ParticipantId, dc.ToBaseModel(value).ToList());
            }

            var properties = dc.ToValueProperties(value)
                .Select(x => new Property(new Accessor(x.ObjectId, x.PropertyName), x.Value))
                .ToList();
            return new PropertiesMessage(MessageCode.Set, NewMessageId(), ParticipantId, properties);
        }

        /// <summary>
        /// No credentials log the license user out; a role change of the logged-in user and a
        /// license login each have their own command.
        /// </summary>
        public IModelApiMessage BuildChangeUserMessage(LoginCredentials credentials)
        {
            if (credentials == null)
            {
                return BuildCommand(ModelApiCommand.LogoutLicenseUser);
            }

            var command = credentials is ChangePermissionAlreadyLoggedInCredentials
                ? ModelApiCommand.ChangeUserRoleWhenLoggedInWithLicense
                : ModelApiCommand.ChangeUserRoleWithLicense;
            return BuildCommand(command, EnsureDtoConverter().ToChangeUserRequestPayload(credentials));
        }

        public IModelApiMessage BuildGetCustomerInfoMessage() => BuildCommand(ModelApiCommand.GetFacilityInfo);

        public IModelApiMessage BuildGetErrorLogsMessage(int startIndex, int endIndex) =>
            BuildCommand(ModelApiCommand.GetErrorHistory, EnsureDtoConverter().ToGetErrorLogsPayload(startIndex, endIndex));

        public IModelApiMessage BuildAcknowledgeErrorMessage(ErrorEntryKey errorKey) =>
            BuildCommand(ModelApiCommand.AcknowledgeErrors, EnsureDtoConverter().ToAcknowledgeErrorPayload(errorKey));

        public IModelApiMessage BuildResetForcedValuesMessage() => BuildCommand(ModelApiCommand.ResetForcedIos);

        public IModelApiMessage BuildGetSystemConfigurationMessage() => BuildCommand(ModelApiCommand.ExportIbn);

        /// <summary>
        /// The configuration travels as a file: the package bytes under their original file name.
        /// Only the controller's own package format can be imported.
        /// </summary>
        public IModelApiMessage BuildSetSystemConfigurationMessage(ISystemConfiguration configuration)
        {
            if (configuration is not IbnZipConfiguration package)
            {
                throw new NotSupportedException($"Configuration of type '{configuration?.GetType().Name}' cannot be imported by this controller.");
            }

            return BuildCommand(ModelApiCommand.ImportIbn, EnsureDtoConverter().ToFilePayload(package.FileBytes, package.OriginalFileName));
        }

        private CustomMessage BuildCommand(ModelApiCommand command, IBaseModel? payload = null)
        {
            var message = new CustomMessage(NewMessageId(), ParticipantId, EnsureDtoConverter().GetCommandCode(command));
            if (payload != null)
            {
                message.Payload = new List<IBaseModel> { payload };
            }

            return message;
        }

        private IModelApiDtoConverter EnsureDtoConverter() =>
            _dtoConverter ?? throw new InvalidOperationException("Cannot proceed without a model API data parser instance!");

        private static string NewMessageId() => Guid.NewGuid().ToString();
    }
}
