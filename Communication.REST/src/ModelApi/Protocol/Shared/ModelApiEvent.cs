/*
 * Immutable record of one event: its code, the message timestamp and an optional list of models.
 * ToString prints the code and the payload size, and counts a null payload as 0.
 */
using System;
using System.Collections.Generic;
using Communication.REST.ModelApi.Data.Shared;

namespace Communication.REST.ModelApi.Protocol.Shared
{
	internal class ModelApiEvent
	{
		public ModelApiEvent(ModelApiEventCode eventCode, DateTime messageTimestamp, IReadOnlyList<IBaseModel> payload = null)
		{
			EventCode = eventCode;
			MessageTimestamp = messageTimestamp;
			Payload = payload;
		}

		public ModelApiEventCode EventCode { get; }

		public DateTime MessageTimestamp { get; }

		public IReadOnlyList<IBaseModel> Payload { get; }

		public override string ToString() => $"{EventCode} (Payload: {Payload?.Count ?? 0})";
	}
}
