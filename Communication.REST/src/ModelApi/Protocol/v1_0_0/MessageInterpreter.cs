/*
 * Turns decoded model-API response messages into Result values and domain objects for callers.
 * GetUiStructure, GetLanguageFile, GetCustomerInformation, GetErrorLogs and GetSystemConfiguration
 * share one path. Each looks up the expected command code on the DTO converter and uses
 * EnsureCustomMessage to require a CustomMessage with that code. A non-success Result is returned
 * early, and otherwise exactly one payload item goes to the converter for parsing. GetValues and
 * VerifySetValuesResponse instead match on typed message classes. Methods that use the converter
 * throw InvalidOperationException until SetDtoConverter has supplied one, and a wrong message type
 * or custom code throws ModelApiProtocolException instead of returning a failed Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using Communication.REST.Exceptions;
using Communication.REST.State;
using log4net;
using Logging;

namespace Communication.REST.ModelApi.Protocol.v1_0_0
{
    internal class MessageInterpreter : IMessageInterpreter
    {
        /// <summary>
        /// Nullable because it is injected after construction; converter-using methods read it only
        /// through EnsureModelApiDtoConverter.
        /// </summary>
        private IModelApiDtoConverter? _dtoConverter;
        private readonly ILog _logger;

        public MessageInterpreter(Context context)
        {
            // A null context falls back to the default logger, so logging calls never need a null
            // check.
            _logger = context?.Logger ?? Logger.Default();
        }

        public void SetDtoConverter(IModelApiDtoConverter dtoConverter)
        {
            // Replaces any earlier converter and is not null-checked, so passing null only fails
            // later when a method needs the converter.
            _dtoConverter = dtoConverter;
        }

        /// <summary>
        /// Reads the value as milliseconds since the Unix epoch and converts it to the machine's
        /// local time; for example, 0 becomes midnight 1 January 1970 UTC, which shows as 31
        /// December 1969 in zones west of UTC.
        /// </summary>
        public static DateTime ConvertTimestamp(in long timestamp) => DateTimeOffset
            .FromUnixTimeMilliseconds(timestamp)
            .LocalDateTime;

        /// <summary>
        /// The explicit interface member forwards to the static method, so the same conversion is
        /// reachable with or without an instance.
        /// </summary>
        DateTime IMessageInterpreter.ConvertTimestamp(in long timestamp) => 
            ConvertTimestamp(in timestamp);

        public Result GetUiStructure(IModelApiMessage uiStructureMessage,
            IReadOnlyDictionary<TextId, string> languageFile,
            out UiStructure uiStructure)
        {
            var dc = EnsureModelApiDtoConverter();
            int expectedCustomMessageCode = dc.GetCommandCode(ModelApiCommand.GetUiStructure);
            // Throws unless the message is a CustomMessage with the GetUiStructure code, so the
            // code below may assume the expected response kind.
            EnsureCustomMessage(uiStructureMessage, expectedCustomMessageCode,
                out var result, out var payload);
            // A missing Result is a protocol error, because the caller's success check depends on
            // it.
            if (result is null)
                throw new ModelApiProtocolException("Result property was expected for the UI structure response.");

            if (result.ResultCode != ResultCode.Success)
            {
                // The null-forgiving value only silences the nullable warning; callers must check
                // the returned Result before reading uiStructure.
                uiStructure = null!;
                return result;
            }

            EnsureCustomPayloadSingleItem(payload, out var dataModel);
            var uiTemplateJson = dataModel.ToJObject();
            // A failed validation is only logged; parsing still goes ahead on the same JSON.
            if (!dc.ValidateUiTemplateJson(uiTemplateJson))
            {
                _logger.Error("[MessageInterpreter.GetUiStructure] Invalid UI structure received!");
            }

            // this timestamp may be set to unix-time '0', so make sure we have a proper timestamp.
            var messageUnixTimestampMs = uiStructureMessage.Timestamp;
            var messageTimestamp = ConvertTimestamp(in messageUnixTimestampMs);
            // Both renderings of timestamp 0 (1970, or 1969 in local zones west of UTC) satisfy
            // Year <= 1970, so they are replaced by the current time; any genuine timestamp inside
            // 1970 is replaced as well.
            if (messageTimestamp.Year <= DateTime.UnixEpoch.Year)
            {
                _logger.Fatal($"[{nameof(MessageInterpreter)}.{nameof(GetUiStructure)}] Invalid message timestamp: {messageTimestamp}. Setting timestamp to now.");
                messageTimestamp = DateTime.UtcNow;
            }

            uiStructure = dc.ParseUiStructureJson(uiTemplateJson,
                messageTimestamp,
                languageFile);

            return result;
        }

        public Result GetLanguageFile(IModelApiMessage langFileMessage,
            out IReadOnlyDictionary<TextId, string>?  languageFile)
        {
            var dc = EnsureModelApiDtoConverter();
            int expectedCustomMessageCode = dc.GetCommandCode(ModelApiCommand.GetLanguageFile);
            EnsureCustomMessage(langFileMessage, expectedCustomMessageCode,
                out var result, out var payload);
            if (result is null)
                throw new ModelApiProtocolException("Result property was expected for the UI structure response.");

            if (result.ResultCode != ResultCode.Success)
            {
                languageFile = null!;
                return result;
            }

            EnsureCustomPayloadSingleItem(payload, out var dataModel);
            languageFile = dc.ToLanguageFile(dataModel);

            return result;
        }
        
        public Result GetChangedUser(IModelApiMessage changeUserMessage,
            out User? user,
            out LoginFailureReason failureReason)
        {
            var dc = EnsureModelApiDtoConverter();
            // A logout probe does not throw on a mismatch; on a match it returns a
            // license-permission user without reading any payload.
            if (IsCustomMessageWithCommandCode(changeUserMessage, ModelApiCommand.LogoutLicenseUser, out var r))
            {
                user = new User(Permission.License);
                failureReason = LoginFailureReason.None;
                return r;
            }

            // A role change while logged in with a license yields no user and no failure reason,
            // only the message's Result.
            if (IsCustomMessageWithCommandCode(changeUserMessage, ModelApiCommand.ChangeUserRoleWhenLoggedInWithLicense, out r))
            {
                user = null!;
                failureReason = LoginFailureReason.None;
                return r;
            }
            
            // Any message that is neither of the two probed commands must carry this code, or
            // EnsureCustomMessage throws.
            var expectedCommandCode = dc.GetCommandCode(ModelApiCommand.ChangeUserRoleWithLicense);
            EnsureCustomMessage(changeUserMessage, expectedCommandCode, out r, out var payload);
            if (r is null)
                throw new ModelApiProtocolException("Result property was expected for the UI structure response.");

            // Unlike the other methods, the payload is read before the result check, so
            // failureReason is filled even on failure, and a failing response must still carry
            // exactly one payload item.
            EnsureCustomPayloadSingleItem(payload, out var dataModel);
            failureReason = dc.GetLoginStatus(dataModel);
            if (r.ResultCode != ResultCode.Success)
            {
                user = null!;
                return r;
            }

            // A success code combined with a non-None login reason is inconsistent, so it is
            // turned into a failure Result instead of producing a user.
            if (failureReason != LoginFailureReason.None)
            {
                _logger.Error($"[{nameof(MessageInterpreter)}.{nameof(GetChangedUser)}] Login failure reason did not match result code. FailureReason={failureReason}");
                user = null!;
                return new Result(ResultCode.Failure, ResultType.None, 0, (ITextId?)null, "Login failure reason did not match result code.");
            }

            user = dc.ToUser(dataModel);
            return r;
        }

        public Result GetValues(IModelApiMessage valuesMessage,
            out IReadOnlyList<IValue>? values)
        {
            // Only ModelsWithResultsMessage is accepted; any other message, including null, is
            // logged and thrown.
            if (valuesMessage is ModelsWithResultsMessage modelRes)
            {
                var valueList = new List<IValue>(modelRes.ModelsAndResults.Count);
                var dc = EnsureModelApiDtoConverter();
                var messageUnixTimestampMs = valuesMessage.Timestamp;
                // Every value in the response gets this one message timestamp; unlike
                // GetUiStructure, there is no fallback for a zero timestamp.
                var messageTimestamp = ConvertTimestamp(in messageUnixTimestampMs);
                var anyResultSuccess = false;
                foreach (var (dataModel, result) in modelRes.ModelsAndResults)
                {
                    if (result.ResultCode == ResultCode.Success)
                    {
                        anyResultSuccess = true;
                        // Each successful model is wrapped as a single change with an Unknown code
                        // so the converter's value-update parser can be reused, and null values
                        // from it are dropped.
                        var c = new ModelChangesMessage.ModelChange(ChangeCode.Unknown, dataModel, messageTimestamp);
                        var dataValues = dc.ParseValueUpdates(c.Yield()); 
                        valueList.AddRange(dataValues.SkipNull());
                    }
                    else
                    {
                        _logger.Error($"[{nameof(MessageInterpreter)}.{nameof(GetValues)}] Error result: {result}");
                    }
                }

                values = valueList;
                // One success is enough: with three models of which one succeeded, the result is
                // Success carrying only that model's values while the two failures are just
                // logged. An empty list gives Failure with an empty value list.
                return anyResultSuccess
                    ? new Result(ResultCode.Success)
                    : new Result(ResultCode.Failure);
            }
            
            var errorMsg = "Unexpected response for GetValues(): Response=" + valuesMessage?.GetType().Name;
            _logger.Fatal($"[{nameof(MessageInterpreter)}.{nameof(GetValues)}] {errorMsg}");
            throw new ModelApiProtocolException(errorMsg);
            
        }

        public Result VerifySetValuesResponse(IModelApiMessage responseMessage,
            IModelApiMessage requestMessage)
        {
            // Only two pairings are understood: a properties request answered by accessors with
            // results, and a models request answered by model IDs with results; any other
            // combination throws.
            if (requestMessage is PropertiesMessage propertiesRequest
                && responseMessage is AccessorsWithResultsMessage accessorsWithResultsResponse)
            {
                return VerifySetValuesResponseFromPropertiesRequest(propertiesRequest, accessorsWithResultsResponse);
            }
            
            if (requestMessage is ModelsMessage modelsRequest
                && responseMessage is ModelIdsWithResultsMessage modelIdsWithResultsResponse)
            {
                return VerifySetValuesResponseFromModelsRequest(modelsRequest, modelIdsWithResultsResponse);
            }

            var errorMsg = "Unexpected request/response combination: Request=" + requestMessage?.GetType().Name
                + ", Response=" + responseMessage?.GetType().Name;

            _logger.Fatal($"[{nameof(MessageInterpreter)}.{nameof(VerifySetValuesResponse)}] {errorMsg}");
            throw new ModelApiProtocolException(errorMsg);
        }

        /// <summary>
        /// The facility info arrives as file export metadata; its customer data is taken over.
        /// </summary>
        public Result GetCustomerInformation(IModelApiMessage responseMessage,
            out CustomerInformation? customerInformation)
        {
            var dc = EnsureModelApiDtoConverter();
            int expectedCustomMessageCode = dc.GetCommandCode(ModelApiCommand.GetFacilityInfo);
            EnsureCustomMessage(responseMessage, expectedCustomMessageCode,
                out var result, out var payload);
            if (result is null)
                throw new ModelApiProtocolException("Result property was expected for the facility info response.");

            if (result.ResultCode != ResultCode.Success)
            {
                customerInformation = null!;
                return result;
            }

            EnsureCustomPayloadSingleItem(payload, out var dataModel);
            // Only the customer part of the parsed export metadata is returned; the rest is
            // discarded.
            customerInformation = dc.ParseExportMetaData(dataModel.ToJObject()).Customer;
            return result;
        }

        public Result GetErrorLogs(IModelApiMessage errorLogsMessage,
            out IReadOnlyCollection<ErrorLogEntry>? errorLogs,
            out int historySize)
        {
            var dc = EnsureModelApiDtoConverter();
            int expectedCustomMessageCode = dc.GetCommandCode(ModelApiCommand.GetErrorHistory);
            EnsureCustomMessage(errorLogsMessage, expectedCustomMessageCode,
                out var result, out var payload);
            if (result is null)
                throw new ModelApiProtocolException("Result property was expected for the error logs response.");

            if (result.ResultCode != ResultCode.Success)
            {
                errorLogs = null!;
                // A history size of -1 marks that no size was read because the response failed.
                historySize = -1;
                return result;
            }

            EnsureCustomPayloadSingleItem(payload, out var dataModel);
            // The converter supplies both the entries and the total history size from the same
            // payload item.
            errorLogs = dc.ToErrorLogs(dataModel, out historySize);

            return result;
        }

        public Result GetAcknowledgeErrorResult(IModelApiMessage acknowledgeResponse,
            out bool wasAcknowledged)
        {
            var dc = EnsureModelApiDtoConverter();
            int expectedCustomMessageCode = dc.GetCommandCode(ModelApiCommand.AcknowledgeErrors);
            EnsureCustomMessage(acknowledgeResponse, expectedCustomMessageCode,
                out var result, out var payload);
            if (result is null)
                throw new ModelApiProtocolException("Result property was expected for the error logs response.");

            // The acknowledgement flag follows the result code alone; any payload is ignored.
            wasAcknowledged = result.ResultCode == ResultCode.Success;
            return result;
        }

        public Result GetResetForcedValuesResult(IModelApiMessage resetForcedValuesResponse)
        {
            var dc = EnsureModelApiDtoConverter();
            int expectedCustomMessageCode = dc.GetCommandCode(ModelApiCommand.ResetForcedIos);
            EnsureCustomMessage(resetForcedValuesResponse, expectedCustomMessageCode,
                out var result, out var payload);
            // This response carries no data to extract, so after the type and code checks only the
            // Result is returned.
            if (result is null)
                throw new ModelApiProtocolException("Result property was expected for the reset forced values response.");

            return result;
        }

        public Result GetSystemConfiguration(IModelApiMessage getSystemConfigResponse,
            out ISystemConfiguration? systemConfiguration)
        {
            var dc = EnsureModelApiDtoConverter();
            // The system configuration is fetched through the ExportIbn command's response.
            int expectedCustomMessageCode = dc.GetCommandCode(ModelApiCommand.ExportIbn);
            EnsureCustomMessage(getSystemConfigResponse, expectedCustomMessageCode,
                out var result, out var payload);
            if (result is null)
                throw new ModelApiProtocolException("Result property was expected for the reset forced values response.");

            if (result.ResultCode != ResultCode.Success)
            {
                systemConfiguration = null!;
                return result;
            }
            
            EnsureCustomPayloadSingleItem(payload, out var dataModel);
            systemConfiguration = dc.ToSystemConfiguration(dataModel);

            return result;
        }

        public Result GetSetSystemConfigurationResult(IModelApiMessage setSystemConfigResponse)
        {
            var dc = EnsureModelApiDtoConverter();
            int expectedCustomMessageCode = dc.GetCommandCode(ModelApiCommand.ImportIbn);
            EnsureCustomMessage(setSystemConfigResponse, expectedCustomMessageCode,
                out var result, out var payload);

            // Here the Result is passed through without a null check; the ! only silences the
            // nullable warning.
            return result!;
        }

        /// <summary>
        /// A non-throwing form of EnsureCustomMessage that lets GetChangedUser probe for
        /// alternative commands before requiring one specific code.
        /// </summary>
        private bool IsCustomMessageWithCommandCode(IModelApiMessage message,
            ModelApiCommand expectedCommand,
            [NotNullWhen(true)] out Result? result)
        {
            if (message is CustomMessage customMessage)
            {
                var dc = EnsureModelApiDtoConverter();
                // The result is set for any CustomMessage even when the code does not match, so a
                // false return can still leave a non-null result.
                result = customMessage.Result;
                return customMessage.CustomCode == dc.GetCommandCode(expectedCommand);
            }

            result = null;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private IModelApiDtoConverter EnsureModelApiDtoConverter()
        {
            // Reads the field once into a local, so the null check and the returned value refer to
            // the same instance.
            var dc = _dtoConverter;
            if (dc is null)
                throw new InvalidOperationException("Cannot proceed without a model API data parser instance!");
            
            return dc;
        }

        /// <summary>
        /// The checks run in a fixed order (null, type, then code), and the out values are only set
        /// once all three pass.
        /// </summary>
        private static void EnsureCustomMessage(IModelApiMessage? message,
            int customCode,
            out Result? result,
            out ICollection<IBaseModel>? payload)
        {
            if (message is null)
                throw new ArgumentNullException(nameof(message));

            if (message is not CustomMessage cst)
                throw new ModelApiProtocolException($"Message was not of expected type. Expected: '{nameof(CustomMessage)}'; Actual: '{message.GetType().Name}'");

            if (cst.CustomCode != customCode)
                throw new ModelApiProtocolException($"Message custom code was not the expected one. Expected: '{customCode}'; Actual: '{cst.CustomCode}'");

            result = cst.Result;
            payload = cst.Payload;
        }

        private static void EnsureCustomPayloadSingleItem(ICollection<IBaseModel>? customMessagePayload,
            out IBaseModel singlePayload)
        {
            if (customMessagePayload is null)
                throw new ModelApiProtocolException("Expected a single custom payload item for the custom message but it was nul.");

            // An empty or multi-item payload is rejected; for example, two items throw with the
            // count 2 in the message.
            if (customMessagePayload.Count != 1)
                throw new ModelApiProtocolException($"Expected a single custom payload item for the custom message but it was {customMessagePayload.Count}.");

            singlePayload = customMessagePayload.First();
        }

        private Result VerifySetValuesResponseFromPropertiesRequest(PropertiesMessage propertiesRequest,
            AccessorsWithResultsMessage accessorsWithResultsResponse)
        {
            // Every requested accessor must appear in the response, and the first non-success
            // result found in request order is returned. Extra response entries are ignored,
            // duplicates resolve to the first match, and an empty request gives Success.
            var requestedAccessors = propertiesRequest.Properties.Select(x => x.Accessor).ToArray();
            for (var i = 0; i < requestedAccessors.Length; i++)
            {
                var requestAccessor = requestedAccessors[i];
                if (accessorsWithResultsResponse.AccessorsWithResults.Any(x => x.accessor.Equals(requestAccessor)))
                {
                    // Ah, there's our accessor and result, check if the value request was successful
                    var rwm = accessorsWithResultsResponse.AccessorsWithResults.First(x => x.accessor.Equals(requestAccessor));
                    if (rwm.result.ResultCode != ResultCode.Success)
                    {
                        _logger.Error($"[{nameof(MessageInterpreter)}.{nameof(VerifySetValuesResponse)}] Unsuccessful result.\r\n" +
                                      $"Accessor:\r\n{rwm.accessor},\r\n" +
                                      $"Result:\r\n{rwm.result}");
                        return rwm.result;
                    }
                }
                else
                {
                    _logger.Error("[MessageInterpreter.VerifySetValuesResponse] Expected accessor not found in AccessorsWithResultsMessage");
                    return new Result(ResultCode.Failure);
                }
            }

            return new Result(ResultCode.Success);
        }

        private Result VerifySetValuesResponseFromModelsRequest(ModelsMessage modelsRequest,
            ModelIdsWithResultsMessage response)
        {
            // Same rule as the properties check, but matched on model IDs with case-sensitive
            // ordinal comparison, so "abc" and "ABC" count as different models.
            var requestedModelIds = modelsRequest.BaseModels.Select(x => x.Id).ToArray();
            for (var i = 0; i < requestedModelIds.Length; i++)
            {
                var requestModelId = requestedModelIds[i];
                if (response.ModelIdsAndResults
                    .Any(x => x.modelId.Equals(requestModelId, StringComparison.Ordinal)))
                {
                    // Ah, there's our model ID and result, check if the value request was successful
                    var rwm = response.ModelIdsAndResults.First(x => x.modelId.Equals(requestModelId, StringComparison.Ordinal));
                    if (rwm.result.ResultCode != ResultCode.Success)
                    {
                        _logger.Error($"[{nameof(MessageInterpreter)}.{nameof(VerifySetValuesResponse)}] Unsuccessful result.\r\n" +
                                      $"Model-ID:\r\n{rwm.modelId},\r\n" +
                                      $"Result:\r\n{rwm.result}");
                        return rwm.result;
                    }
                }
                else
                {
                    _logger.Error("[MessageInterpreter.VerifySetValuesResponse] Expected model ID not found in AccessorsWithResultsMessage");
                    return new Result(ResultCode.Failure);
                }
            }

            return new Result(ResultCode.Success);
        }
    }
}
