/*
 * Wraps one protocol version's message builder, interpreter, serializer and deserializer behind
 * IModelApiProtocol. Outgoing messages go through the serializer and incoming text through the
 * deserializer. Each path first checks its input and, for null or blank input, logs a warning and
 * returns null. The DTO converter is shared state: assigning it pushes the same instance into the
 * builder, interpreter and deserializer, so it should be set before messages that carry models are
 * built or parsed.
 */
using System;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.Utils;
using Logger = Logging.Logger;

namespace Communication.REST.ModelApi.Protocol.Shared
{
	internal abstract class AbstractModelApi : IModelApiProtocol
	{
		private readonly IMessageSerializer _serializer;
		private readonly IMessageDeserializer _deserializer;

		private IModelApiDtoConverter _dtoConverter;

		public Version Version { get; }

		public IMessageBuilder MessageBuilder { get; }

		public IMessageInterpreter MessageInterpreter { get; }

		public IModelApiDtoConverter DtoConverter
		{
			get => _dtoConverter;
			set
			{
				// This compares references on the interface, so assigning the same instance again
				// skips passing it on a second time.
				if (_dtoConverter == value)
				{
					return;
				}

				_dtoConverter = value;
				MessageBuilder.SetDtoConverter(value);
				MessageInterpreter.SetDtoConverter(value);
				_deserializer.SetDtoConverter(value);
			}
		}

		public string ParticipantId
		{
			get => MessageBuilder.ParticipantId;
			// The participant id is stored only on the builder, and reads and writes pass straight
			// through to it.
			set => MessageBuilder.ParticipantId = value;
		}

		protected AbstractModelApi(Version version, IMessageBuilder messageBuilder, IMessageInterpreter messageInterpreter, IMessageSerializer serializer, IMessageDeserializer deserializer)
		{
			Version = version ?? throw new ArgumentNullException(nameof(version));
			_serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
			_deserializer = deserializer ?? throw new ArgumentNullException(nameof(deserializer));

			MessageBuilder = messageBuilder ?? throw new ArgumentNullException(nameof(messageBuilder));
			MessageInterpreter = messageInterpreter ?? throw new ArgumentNullException(nameof(messageInterpreter));
		}

		public IModelApiMessage DeserializeMessage(string message)
		{
			// Text made only of whitespace is rejected as well, not just null or empty text.
			if (string.IsNullOrWhiteSpace(message))
			{
				Logger.Default().Warn($"[{nameof(AbstractModelApi)}.{nameof(DeserializeMessage)}] Argument was null or empty.");
				return null;
			}

			return _deserializer.DeserializeMessage(message);
		}

		public string SerializeMessage(IModelApiMessage message)
		{
			if (message == null)
			{
				Logger.Default().Warn($"[{nameof(AbstractModelApi)}.{nameof(SerializeMessage)}] Argument was null.");
				return null;
			}

			return _serializer.SerializeMessage(message);
		}
	}
}
