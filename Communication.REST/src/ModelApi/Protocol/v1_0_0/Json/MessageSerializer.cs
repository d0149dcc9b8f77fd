/*
 * Turns outgoing version 1.0.0 messages into JSON text. SerializeMessage picks a writer by the
 * message's runtime type. Each writer starts from the shared header built by GetMessageHeader,
 * adds a type-specific object under _Payload and returns the indented JSON from JObject.ToString.
 * Types without a writer are logged as a warning and give null, which matches the null the wrapper
 * returns for a null message.
 */
using System;
using log4net;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.State;
using Communication.REST.Utils.Json;
using Newtonsoft.Json.Linq;
using Logger = Logging.Logger;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Json
{
	internal class MessageSerializer : IMessageSerializer
	{
		private readonly ILog _logger;

		public MessageSerializer(Context context)
		{
			// Falls back to the default logger when no context, or no context logger, is supplied.
			_logger = context?.Logger ?? Logger.Default();
		}

		public string SerializeMessage(IModelApiMessage message)
		{
			// The type patterns are tested in order and the first match wins. A null message
			// matches none of them and reaches the warning.
			switch (message)
			{
				case PropertiesMessage propertiesMessage:
					return SerializePropertiesMessage(propertiesMessage);

				case ModelsMessage modelsMessage:
					return SerializeModelsMessage(modelsMessage);

				case CustomMessage customMessage:
					return SerializeCustomMessage(customMessage);

				case ModelIdsMessage modelIdsMessage:
					return SerializeModelIdsMessage(modelIdsMessage);
			}

			_logger.Warn($"[{nameof(MessageSerializer)}.{nameof(SerializeMessage)}] Serialization of message type '{message?.GetType().FullName}' not supported.");
			return null;
		}

		private static JObject GetMessageHeader(IModelApiMessage message)
		{
			// The header needs AbstractMessage fields, so any other implementation throws
			// NotSupportedException here rather than giving null like the unsupported types in
			// SerializeMessage.
			if (message is AbstractMessage jMessage)
			{
				return new JObject { { "_MessageType", (int)jMessage.MessageType }, { "_MessageCode", (int)jMessage.MessageCode }, { "_ParticipantId", jMessage.ParticipantId }, { "_MessageId", jMessage.MessageId }, { "_TimeStamp", jMessage.Timestamp } };
			}

			throw new NotSupportedException("Serialization of type '" + message?.GetType().Name + "'");
		}

		private static string SerializePropertiesMessage(PropertiesMessage propertiesMessage)
		{
			var serializeMessage = GetMessageHeader(propertiesMessage);

			var jPayload = new JObject();

			//_Properties:
			JArray jProperties = new JArray();
			foreach (Messages.Def.Property jProperty in propertiesMessage.Properties)
			{
				// Each property becomes an object with the accessor's parent id and member name,
				// plus its value wrapped in a JValue.
				JObject jProperty0 = new JObject { { "_ParentId", jProperty.Accessor.ParentId }, { "_MemberName", jProperty.Accessor.MemberName }, { "_Value", new JValue(jProperty.Value) } };
				jProperties.Add(jProperty0);
			}

			jPayload.Add("_Properties", jProperties);

			serializeMessage.Add("_Payload", jPayload);

			var jsonText = serializeMessage.ToString();
			return jsonText;
		}

		private static string SerializeModelsMessage(ModelsMessage modelsMessage)
		{
			var jMsg = GetMessageHeader(modelsMessage);

			var jPayload = new JObject();

			// _Models:
			JArray jProperties = new JArray();
			foreach (var model in modelsMessage.BaseModels)
			{
				// Each model supplies its own JSON object through ToJObject.
				var jProperty0 = model.ToJObject();
				jProperties.Add(jProperty0);
			}
			jPayload.Add("_Models", jProperties);

			jMsg.Add("_Payload", jPayload);

			var jsonText = jMsg.ToString();
			return jsonText;
		}

		private static string SerializeCustomMessage(CustomMessage customMessage)
		{
			var jMsg = GetMessageHeader(customMessage);

			var jPayload = new JObject();

			// Unlike the incoming form read by the deserializer, no _Result object is written
			// here.
			var jCustom = new JObject { { "_CustomCode", customMessage.CustomCode } };
			// _CustomPayload is written only when there is at least one model. The deserializer
			// treats a missing key the same as an empty array, so both forms read back as a null
			// payload.
			if (customMessage.Payload != null && customMessage.Payload.Count > 0)
			{
				var jCustomPayload = new JArray();
				foreach (var baseModel in customMessage.Payload)
				{
					jCustomPayload.Add(baseModel.ToJObject());
				}
				jCustom.Add("_CustomPayload", jCustomPayload);
			}

			jPayload.Add("_Custom", jCustom);

			jMsg.Add("_Payload", jPayload);

			var jsonText = jMsg.ToString();
			return jsonText;
		}

		private static string SerializeModelIdsMessage(ModelIdsMessage modelIdsMessage)
		{
			var jMsg = GetMessageHeader(modelIdsMessage);

			var jPayload = new JObject();

			var jModelIds = new JArray();
			foreach (string id in modelIdsMessage.Ids)
			{
				jModelIds.Add(id);
			}

			jPayload.Add("_ModelIds", jModelIds);

			jMsg.Add("_Payload", jPayload);

			var jsonText = jMsg.ToString();
			return jsonText;
		}
	}
}
