/*
 * Base for protocol 1.0.0 messages, holding the header fields every message carries, set only in
 * constructors and read-only afterwards. One constructor starts a new message with a fresh UTC
 * timestamp and no correlation id, another takes every value explicitly, and a third copies them
 * from an IMessageInfo.
 */
using System;
using System.Runtime.CompilerServices;
using Common.Util;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal abstract class AbstractMessage : IModelApiMessage, IMessageInfo
    {
        public MessageType MessageType { get; }
        public MessageCode MessageCode { get; }
        public string MessageId { get; }
        public string ParticipantId { get; }
        public string? CorrelationId { get; }
        /// <summary>
        /// Read as Unix milliseconds by MessageInterpreter.ConvertTimestamp, which replaces zero
        /// with the current time for UI structures.
        /// </summary>
        public long Timestamp { get; }

        protected AbstractMessage(MessageType messageType,
            MessageCode messageCode,
            string messageId,
            string participantId)
        {
            MessageType = messageType;
            MessageCode = messageCode;
            MessageId = messageId;
            ParticipantId = participantId;
            // A new message starts with no correlation id.
            CorrelationId = null;
            Timestamp = GetNewMessageTimestamp();
        }
        
        protected AbstractMessage(MessageType messageType, 
            MessageCode messageCode,
            string messageId,
            string participantId,
            string? correlationId,
            long timestamp)
        {
            MessageType = messageType;
            MessageCode = messageCode;
            MessageId = messageId;
            ParticipantId = participantId;
            CorrelationId = correlationId;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Copies all six header values, so the new message keeps the source's id and timestamp
        /// instead of getting fresh ones.
        /// </summary>
        protected AbstractMessage(IMessageInfo messageInfo)
        {
            MessageType = messageInfo.MessageType;
            MessageCode = messageInfo.MessageCode;
            MessageId = messageInfo.MessageId;
            ParticipantId = messageInfo.ParticipantId;
            CorrelationId = messageInfo.CorrelationId;
            Timestamp = messageInfo.Timestamp;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long GetNewMessageTimestamp() => DateTimeEx.ToUnixMs(DateTime.UtcNow);
    }
}
