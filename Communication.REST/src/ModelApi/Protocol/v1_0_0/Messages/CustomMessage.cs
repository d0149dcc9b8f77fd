using System;
using System.Collections.Generic;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    /// <summary>
    /// Message type for application-defined commands, carried by CustomCode. Type and code are both
    /// Custom when built from parts.
    /// </summary>
    internal class CustomMessage : AbstractMessage
    {
        public int CustomCode { get; }

        public Result Result { get; }

        /// <summary>
        /// Only the full message-info constructor sets this. It stays null otherwise and can still
        /// be replaced afterwards.
        /// </summary>
        public ICollection<IBaseModel> Payload { get; set; }


        /// <summary>
        /// Initializes a new <see cref="CustomMessage"/>
        /// </summary>
        /// <param name="messageId">id of message</param>
        /// <param name="participantId">id of participant that sent it</param>
        /// <param name="customCode">freely usable int that represents a command</param>
        public CustomMessage( string messageId
                            , string participantId
                            , int customCode )
        : base( MessageType.Custom, MessageCode.Custom, messageId, participantId )
        {
            // Payload and Result stay null here.
            this.CustomCode = customCode;
        }


        /// <summary>
        /// Initializes a new <see cref="CustomMessage"/> that is a response 
        /// to the custom message with the passed correlation ID
        /// </summary>
        /// <param name="messageId">id of message</param>
        /// <param name="participantId">id of participant that sent it</param>
        /// <param name="correlationId">id of message that is responded to</param>
        /// <param name="timestamp">ms seit unix zeit</param>
        /// <param name="customCode">freely usable int that represents a command</param>
        public CustomMessage(string messageId, string participantId, string correlationId, long timestamp, int customCode)
            : base(MessageType.Custom, MessageCode.Custom, messageId, participantId, correlationId, timestamp)
        {
            this.CustomCode = customCode;
        }


        /// <summary>
        /// Initializes a new <see cref="CustomMessage"/>
        /// </summary>
        /// <param name="messageInfo">general info about message</param>
        /// <param name="customCode">freely usable int that represents a command</param>
        public CustomMessage(IMessageInfo messageInfo, int customCode)
        : base( messageInfo )
        {
            // The type check runs after the base constructor, so the header is already copied when
            // the exception is thrown.
            if( messageInfo.MessageType != MessageType.Custom ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }

            CustomCode = customCode;
        }


        /// <summary>
        /// Initializes a new <see cref="CustomMessage"/>
        /// </summary>
        /// <param name="messageInfo">general info about message</param>
        /// <param name="customCode">freely usable int that represents a command</param>
        /// <param name="payload">a payload list</param>
        /// <param name="result">result obj</param>
        public CustomMessage( IMessageInfo messageInfo
                            , int customCode
                            , ICollection<IBaseModel> payload
                            , Result result )
        : base( messageInfo )
        {
            // Payload and result are stored as passed, without null checks.
            if( messageInfo.MessageType != MessageType.Custom ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }

            this.CustomCode = customCode;
            this.Payload    = payload;
            this.Result     = result;
        }
    }
}
