/*
 * Turns version 1.0.0 JSON text into typed model API messages. The text is first parsed into a
 * JsonMessageDto, and its MessageType selects a builder. Each builder reads the payload with the
 * base class Grab helpers and turns embedded model objects into IBaseModel instances through the
 * shared DTO converter. Any exception raised while building is logged with the DTO's anonymous
 * string form and becomes a null result. Message types without a case also give null, so callers
 * get either a complete message or null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Communication.REST.ModelApi.Data;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.Shared.Json;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using Communication.REST.State;
using Communication.REST.Utils;
using Communication.REST.Utils.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Json
{
	internal class MessageDeserializer : AbstractJsonMessageDeserializer
	{
		public MessageDeserializer(Context context) : base(context)
		{
		}

		public override IModelApiMessage DeserializeMessage(string message)
		{
			var messageDto = JsonConvert.DeserializeObject<JsonMessageDto>(message, JsonSerializerSettings);
			// A JSON literal null deserializes to null rather than throwing, so it is caught here.
			if (messageDto == null)
			{
				Logger.Error($"[{nameof(MessageDeserializer)}.{nameof(DeserializeMessage)}] DTO was null.");
				return null;
			}

			try
			{
				// A message type without a case falls through to the final return null without
				// logging anything.
				switch (messageDto.MessageType)
				{
					case MessageType.ModelChanges:
						return DeserializeModelChangesMessage(messageDto);

					case MessageType.Custom:
						return DeserializeCustomMessage(messageDto);

					case MessageType.AccessorsWithResults:
						return DeserializeAccessorsWithResultsMessage(messageDto);

					case MessageType.ModelIdsWithResults:
						return DeserializeModelIdsWithResultsMessage(messageDto);

					case MessageType.ModelsWithResults:
						return DeserializeModelsWithResultsMessage(messageDto);
				}
			}
			catch (Exception ex)
			{
				Logger.Error($"[{nameof(MessageDeserializer)}.{nameof(DeserializeMessage)}] Failed to parse message:\n{messageDto.ToStringAnonymous()}", ex);
				return null;
			}

			return null;
		}

		private ModelChangesMessage DeserializeModelChangesMessage(JsonMessageDto messageDto)
		{
			JObject payload = messageDto.Payload;

			// _ModelChanges
			var rawModelChangesCollection = GrabJArray(payload, "_ModelChanges", isMandatory: true);

			// The capacity is only an upper bound, because entries without a model are skipped.
			var modelChanges = new List<ModelChangesMessage.ModelChange>(rawModelChangesCollection.Count);
			// The converter is fetched once before the loop, so every change uses the same
			// converter.
			IModelApiDtoConverter dtoConverter = EnsureModelApiDtoConverter();

			for (int i = 0; i < rawModelChangesCollection.Count; i++)
			{
				var rawModelChange = EnsureJObject(rawModelChangesCollection[i], nameof(DeserializeModelChangesMessage));

				// A missing change code falls back to ChangeCode.Unknown instead of failing the
				// whole message.
				var changeCode = GrabEnumValue(rawModelChange, key: "_ChangeCode", isMandatory: false, ChangeCode.Unknown);
				var modelObj = GrabJObject(rawModelChange, key: "_Model", isMandatory: false);
				// A change without a model is logged and dropped, and the remaining changes are
				// still read. For example, three raw entries with one missing model give a message
				// with two changes.
				if (modelObj == null)
				{
					string msg = $"Expected property '_Model':\n{rawModelChange.ToIndentedJson()}";
					Logger.Error($"[{nameof(MessageDeserializer)}.{nameof(DeserializeModelChangesMessage)}] {msg}");
					continue;
				}

				var model = dtoConverter.FromJson(modelObj);

				var rawTimestampUtcDotNetTicks = GrabLongValue(rawModelChange, key: "_TimeStamp", isMandatory: true);
				var timestampUtcDotNetTicks = rawTimestampUtcDotNetTicks.Unpack();
				// The raw tick count is handed to the message interpreter, which produces the
				// timestamp stored on the change.
				var timestamp = MessageInterpreter.ConvertTimestamp(timestampUtcDotNetTicks);

				var modelChange = new ModelChangesMessage.ModelChange(changeCode, model, timestamp);
				modelChanges.Add(modelChange);
			}

			var modelChangesMessage = new ModelChangesMessage(messageDto, modelChanges);
			return modelChangesMessage;
		}

		private CustomMessage DeserializeCustomMessage(JsonMessageDto messageDto)
		{
			JObject payload = messageDto.Payload;

			// _Custom
			var rawCustom = GrabJObject(payload, "_Custom", isMandatory: true);

			// _CustomCode
			var customCode = GrabIntValue(rawCustom, "_CustomCode", isMandatory: true).Unpack();

			// _CustomPayload
			var rawCustomPayload = GrabJArray(rawCustom, "_CustomPayload", isMandatory: false);

			// _Result
			var result = GrabResult(rawCustom, "_Result", isMandatory: false);

			// _CustomPayload
			ICollection<IBaseModel> baseModels;
			// An absent payload array and an empty one both become null, so the message never
			// carries an empty list.
			if (rawCustomPayload == null || rawCustomPayload.Count == 0)
			{
				baseModels = null;
			}
			else
			{
				// The converter is only needed, and only fetched, when there is something to
				// convert.
				IModelApiDtoConverter dtoConverter = EnsureModelApiDtoConverter();
				baseModels = new List<IBaseModel>(rawCustomPayload.Count);
				for (int i = 0; i < rawCustomPayload.Count; i++)
				{
					// This is a direct cast, so an element that is not an object throws
					// InvalidCastException. The catch in DeserializeMessage logs it and returns
					// null for the whole message.
					var rawCustomPayloadElement = (JObject)rawCustomPayload[i];
					var baseModel = dtoConverter.FromJson(rawCustomPayloadElement);
					baseModels.Add(baseModel);
				}
			}

			var customMessage = new CustomMessage(messageDto, customCode, baseModels, result);
			return customMessage;
		}

		private AccessorsWithResultsMessage DeserializeAccessorsWithResultsMessage(JsonMessageDto messageDto)
		{
			JObject payload = messageDto.Payload;

			// _AccessorsWithResults
			var rawResults = GrabJArray(payload, "_AccessorsWithResults", isMandatory: true);

			// _AccessorsWithResults
			var accessorsWithResults = new List<(Accessor, Result)>(rawResults.Count);
			// Each entry must be an object that holds both an accessor and a result.
			for (int i = 0; i < rawResults.Count; i++)
			{
				var rawResult = EnsureJObject(rawResults[i], nameof(DeserializeAccessorsWithResultsMessage));

				// _Accessor
				var accessor = GrabAccessor(rawResult, "_Accessor", isMandatory: true);

				// _Result
				var result = GrabResult(rawResult, "_Result", isMandatory: true);

				accessorsWithResults.Add((accessor, result));
			}

			var accessorsWithResultsMessage = new AccessorsWithResultsMessage(messageDto, accessorsWithResults);
			return accessorsWithResultsMessage;
		}

		private ModelIdsWithResultsMessage DeserializeModelIdsWithResultsMessage(JsonMessageDto messageDto)
		{
			JObject payload = messageDto.Payload;

			// _ModelIdsWithResults
			var rawResults = GrabJArray(payload, "_ModelIdsWithResults", isMandatory: true);

			// _ModelIdsWithResults
			var modelIdsWithResults = new List<(string modelId, Result result)>(rawResults.Count);
			for (int i = 0; i < rawResults.Count; i++)
			{
				var rawResult = EnsureJObject(rawResults[i], nameof(DeserializeModelIdsWithResultsMessage));

				// _ModelId
				var modelId = GrabStringValue(rawResult, "_ModelId", isMandatory: true);

				// _Result
				var result = GrabResult(rawResult, "_Result", isMandatory: true);

				modelIdsWithResults.Add((modelId, result));
			}

			var modelIdsWithResultsMessage = new ModelIdsWithResultsMessage(messageDto, modelIdsWithResults);
			return modelIdsWithResultsMessage;
		}

		private ModelsWithResultsMessage DeserializeModelsWithResultsMessage(JsonMessageDto messageDto)
		{
			JObject payload = messageDto.Payload;

			// _ModelsWithResults
			var rawResults = GrabJArray(payload, "_ModelsWithResults", isMandatory: true);
			// Unlike the custom path, the converter is fetched before the loop, so it is requested
			// even for an empty array.
			IModelApiDtoConverter dtoConverter = EnsureModelApiDtoConverter();

			// _ModelsWithResults
			var modelsWithResults = new List<(IBaseModel baseModel, Result result)>(rawResults.Count);
			foreach (var rawResult in rawResults)
			{
				var rawModelWithResult = EnsureJObject(rawResult, nameof(DeserializeModelsWithResultsMessage));

				// _Model
				var modelObj = GrabJObject(rawModelWithResult, key: "_Model", isMandatory: true);

				// _Result
				var result = GrabResult(rawModelWithResult, "_Result", isMandatory: true);

				var model = dtoConverter.FromJson(modelObj);

				modelsWithResults.Add((model, result));
			}

			var modelsWithResultsMessage = new ModelsWithResultsMessage(messageDto, modelsWithResults);
			return modelsWithResultsMessage;
		}

		/// <summary>
		/// Builds a Result from a nested object; an absent object gives null, not a default Result.
		/// The caller name is forwarded to each Grab helper, so they receive the name of the
		/// builder that asked rather than this method.
		/// </summary>
		protected Result GrabResult(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
		{
			var rawResult = GrabJObject(jObject, key, isMandatory, caller);
			if (rawResult == null)
			{
				return null;
			}

			// Only the result code is mandatory. The type, message, error code and debug message
			// are optional, and a missing error code is replaced by its default.
			var rawResultCodeValue = GrabIntValue(rawResult, "_ResultCode", isMandatory: true, caller).Unpack();
			var rawResultTypeValue = GrabIntValue(rawResult, "_ResultType", isMandatory: false, caller);
			var rawResultMessage = GrabTextId(rawResult, "_Message", isMandatory: false, caller);
			var rawResultErrorCode = GrabIntValue(rawResult, "_ErrorCode", isMandatory: false, caller).GetValueOrDefault();
			var rawResultDebugMessage = GrabStringValue(rawResult, "_DebugMessage", isMandatory: false, caller);

			// JsonDefs.ResultDefs maps the integers to result values, and the optional type value
			// is passed on as read, whether present or absent.
			var resultCode = JsonDefs.ResultDefs.GetResultCodeFromInt(rawResultCodeValue);
			var resultType = JsonDefs.ResultDefs.GetResultTypeFromInt(rawResultTypeValue);
			var resultMessage = rawResultMessage;
			var resultErrorCode = rawResultErrorCode;
			var resultDebugMessage = rawResultDebugMessage;

			return new Result(resultCode, resultType, resultErrorCode, resultMessage, resultDebugMessage);
		}

		/// <summary>
		/// Unlike GrabResult, a missing accessor object gives an empty Accessor rather than null,
		/// so callers always get an instance.
		/// </summary>
		protected Accessor GrabAccessor(JObject jObject, string key, bool isMandatory, [CallerMemberName] string caller = null)
		{
			var rawAccessor = GrabJObject(jObject, key, isMandatory, caller);
			if (rawAccessor == null)
			{
				return new Accessor();
			}

			// Once the accessor object exists, both the parent id and the member name are
			// required.
			var propertyModelId = GrabStringValue(rawAccessor, "_ParentId", isMandatory: true, caller);
			var propertyName = GrabStringValue(rawAccessor, "_MemberName", isMandatory: true, caller);

			return new Accessor(propertyModelId, propertyName);
		}
	}
}
