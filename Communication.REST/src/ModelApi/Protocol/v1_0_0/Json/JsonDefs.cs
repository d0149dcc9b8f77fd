using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Json;

/// <summary>
///     Class that defines all JSON constants.
/// </summary>
internal static class JsonDefs
{
    /// <summary>
    ///     Defines properties used for results which are received from the boiler server.
    /// </summary>
    internal static class ResultDefs
    {
        /// <summary>
        ///     The JSON attribute which contains the result object.
        /// </summary>
        internal const string RESULT_PROPERTY = "_" + nameof(Result);

        /// <summary>
        ///     The JSON attribute which contains the result code of the executed command.
        /// </summary>
        internal const string RESULT_CODE_PROPERTY = "_" + nameof(Result.ResultCode);

        /// <summary>
        ///     The JSON attribute which contains the result type of the executed command.
        /// </summary>
        internal const string RESULT_TYPE_PROPERTY = "_" + nameof(Result.ResultType);

        /// <summary>
        ///     The JSON attribute which contains the error code in case of an warning, error or critical issue.
        /// </summary>
        internal const string RESULT_ERROR_CODE_PROPERTY = "_" + nameof(Result.ErrorCode);

        /// <summary>
        ///     The JSON attribute which contains the result message which is shown to the user.
        /// </summary>
        internal const string RESULT_MESSAGE_PROPERTY = "_" + nameof(Result.Message);

        /// <summary>
        ///     The JSON attribute which contains the debug result message which is not shown to the user.
        /// </summary>
        internal const string RESULT_DEBUG_MESSAGE_PROPERTY = "_" + nameof(Result.DebugMessage);

        /// <summary>
        ///     Converts the integer result code to the enumerator.
        /// </summary>
        /// <param name="resultCode">The received integer value.</param>
        /// <returns>Returns the correct result code on a valid integer value, else undefined.</returns>
        internal static ResultCode GetResultCodeFromInt(int resultCode)
        {
            // Codes outside 0 to 10, including negative values, map to Undefined and do not throw.
            return resultCode switch
            {
                0 => ResultCode.Success,
                1 => ResultCode.Failure,
                2 => ResultCode.NotReady,
                3 => ResultCode.BadRequest,
                4 => ResultCode.Unauthorized,
                5 => ResultCode.Forbidden,
                6 => ResultCode.NotFound,
                7 => ResultCode.Timeout,
                8 => ResultCode.Locked,
                9 => ResultCode.InternalError,
                10 => ResultCode.NotImplemented,
                _ => ResultCode.Undefined
            };
        }

        /// <summary>
        ///     Converts the integer result type to the enumerator.
        /// </summary>
        /// <param name="resultType">The received integer value.</param>
        /// <returns>Returns the correct result type on a valid integer value, else undefined.</returns>
        internal static ResultType GetResultTypeFromInt(int? resultType)
        {
            // A missing result type in the JSON arrives as null and counts as Undefined.
            if (resultType == null)
            {
                return ResultType.Undefined;
            }

            // Only 0 to 2 are defined; any other value, such as 3, maps to Undefined.
            return resultType.Value switch
            {
                0 => ResultType.None,
                1 => ResultType.Info,
                2 => ResultType.Critical,
                _ => ResultType.Undefined
            };
        }
    }

    /// <summary>
    ///     Defines all JSON properties that can be part of an accessor.
    /// </summary>
    internal static class AccessorDefs
    {
        /// <summary>
        ///     The JSON attribute which contains the model accessor.
        /// </summary>
        internal const string ACCESSOR_PROPERTY = "_" + nameof(Accessor);

        /// <summary>
        ///     The JSON attribute which contains the property parent id.
        /// </summary>
        internal const string ACCESSOR_PARENT_ID_PROPERTY = "_" + nameof(Accessor.ParentId);

        /// <summary>
        ///     The JSON attribute which contains the property member name.
        /// </summary>
        internal const string ACCESSOR_MEMBER_NAME_PROPERTY = "_" + nameof(Accessor.MemberName);
    }

    /// <summary>
    ///     Defines all JSON properties of the accessors with results message.
    /// </summary>
    internal static class AccessorsWithResultsMessageDefs
    {
        /// <summary>
        ///     The JSON attribute which contains a group of accessors with results.
        /// </summary>
        internal const string ACCESSORS_WITH_RESULTS_ARRAY = "_" + nameof(AccessorsWithResultsMessage.AccessorsWithResults);
    }

    /// <summary>
    ///     Defines the custom message.
    /// </summary>
    internal static class CustomMessageDefs
    {
        /// <summary>
        ///     The JSON message which indicates a custom message.
        /// </summary>
        internal const string CUSTOM_PROPERTY = "_" + nameof(MessageType.Custom);

        /// <summary>
        ///     The JSON attribute which contains the custom code.
        /// </summary>
        internal const string CUSTOM_CODE_PROPERTY = "_" + nameof(CustomMessage.CustomCode);

        /// <summary>
        ///     The JSON property which contains the custom message.
        /// </summary>
        internal const string CUSTOM_PAYLOAD_PROPERTY = "_CustomPayload";
    }

    /// <summary>
    ///     Defines all attributes that can be part of a message.
    /// </summary>
    internal static class MessageHeaderDefs
    {
        /// <summary>
        ///     The JSON attribute which contains the message type.
        /// </summary>
        internal const string MESSAGE_TYPE_PROPERTY = "_" + nameof(JsonMessageDto.MessageType);

        /// <summary>
        ///     The JSON attribute which contains the message code.
        /// </summary>
        internal const string MESSAGE_CODE_PROPERTY = "_" + nameof(JsonMessageDto.MessageCode);

        /// <summary>
        ///     The JSON attribute which contains the message id.
        /// </summary>
        internal const string MESSAGE_ID_PROPERTY = "_" + nameof(JsonMessageDto.MessageId);

        /// <summary>
        ///     The JSON attribute which contains the participant id.
        /// </summary>
        internal const string PARTICIPANT_ID_PROPERTY = "_" + nameof(JsonMessageDto.ParticipantId);

        /// <summary>
        ///     The JSON attribute which contains the correlated id.
        /// </summary>
        internal const string CORRELATION_ID_PROPERTY = "_" + nameof(JsonMessageDto.CorrelationId);

        /// <summary>
        ///     The JSON attribute which contains the timestamp of the message.
        /// </summary>
        internal const string TIMESTAMP_PROPERTY = "_TimeStamp";

        /// <summary>
        ///     The JSON attribute which contains the message body.
        /// </summary>
        internal const string PAYLOAD_PROPERTY = "_" + nameof(JsonMessageDto.Payload);
    }

    /// <summary>
    ///     Defines all JSON properties of the model change message.
    /// </summary>
    internal static class ModelChangeMessageDefs
    {
        /// <summary>
        ///     The JSON attribute which contains a group of model changes.
        /// </summary>
        internal const string CHANGES_ARRAY = "_ModelChanges";

        /// <summary>
        ///     The JSON attribute which contains the change item code.
        /// </summary>
        internal const string CHANGE_ITEM_CODE_PROPERTY = "_" + nameof(ModelChangesMessage.ModelChange.ChangeCode);

        /// <summary>
        ///     The JSON attribute which contains the change item model.
        /// </summary>
        internal const string CHANGE_ITEM_MODEL_PROPERTY = "_" + nameof(ModelChangesMessage.ModelChange.Model);

        /// <summary>
        ///     The JSON attribute which contains the change item timestamp.
        /// </summary>
        internal const string CHANGE_ITEM_TIMESTAMP_PROPERTY = "_TimeStamp";
    }

    /// <summary>
    ///     Defines all JSON properties of the model id`s message.
    /// </summary>
    internal static class ModelIdsMessageDefs
    {
        /// <summary>
        ///     The JSON attribute which contains a group of model id`s.
        /// </summary>
        internal const string MODEL_IDS_ARRAY = "_" + nameof(MessageType.ModelIds);
    }

    /// <summary>
    ///     Defines all JSON properties of the model ids with results message.
    /// </summary>
    internal static class ModelIdsWithResultsMessageDefs
    {
        /// <summary>
        ///     The JSON attribute which contains a group of model id`s with results.
        /// </summary>
        internal const string IDS_WITH_RESULTS_ARRAY = "_" + nameof(MessageType.ModelIdsWithResults);

        /// <summary>
        ///     The JSON attribute which contains the model id.
        /// </summary>
        internal const string MODEL_ID_PROPERTY = "_ModelId";
    }

    /// <summary>
    ///     Defines all JSON properties of the models message.
    /// </summary>
    internal static class ModelsMessageDefs
    {
        /// <summary>
        ///     The JSON attribute which contains a group of models.
        /// </summary>
        internal const string MODELS_ARRAY = "_" + nameof(MessageType.Models);
    }

    /// <summary>
    ///     Defines all JSON properties of the models with results message.
    /// </summary>
    internal static class ModelsWithResultsMessageDefs
    {
        /// <summary>
        ///     The JSON attribute which contains a group of models with results.
        /// </summary>
        internal const string MODELS_ARRAY = "_" + nameof(MessageType.ModelsWithResults);

        /// <summary>
        ///     The JSON attribute which contains the requested model.
        /// </summary>
        internal const string MODEL_PROPERTY = "_" + nameof(ModelChangesMessage.ModelChange.Model);
    }

    /// <summary>
    ///     Defines all JSON properties of the properties message.
    /// </summary>
    internal static class PropertiesMessageDefs
    {
        /// <summary>
        ///     The JSON attribute which contains a group of properties.
        /// </summary>
        internal const string PROPERTIES_ARRAY = "_" + nameof(PropertiesMessage.Properties);

        /// <summary>
        ///     The JSON attribute which contains the property parent id.
        /// </summary>
        internal const string PARENT_ID_PROPERTY = "_" + nameof(Accessor.ParentId);

        /// <summary>
        ///     The JSON attribute which contains the property member name.
        /// </summary>
        internal const string MEMBER_NAME_PROPERTY = "_" + nameof(Accessor.MemberName);

        /// <summary>
        ///     The JSON attribute which contains the property value.
        /// </summary>
        internal const string VALUE_PROPERTY = "_" + nameof(Property.Value);
    }
}
