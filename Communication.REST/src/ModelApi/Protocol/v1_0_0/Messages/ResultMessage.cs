/*
 * Message of type Result that carries a single Result, held in the ResultCode property. Two
 * constructors build the header from fields, with or without correlationId and timestamp. The
 * third adopts an IMessageInfo and throws ArgumentException unless its type is Result.
 */
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using System;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class ResultMessage : AbstractMessage
    {
        /// <summary>
        /// Despite its name, this holds the Result object itself, which each constructor assigns as
        /// passed.
        /// </summary>
        public Result ResultCode { get; }



        /// <summary>
        /// Initializes a new <see cref="ResultMessage"/> 
        /// with a set of messageCode, messageId, participantId and a <see cref="Result"/>
        /// </summary>
        public ResultMessage( MessageCode messageCode
                            , string messageId
                            , string participantId
                            , Result resultCode )
        : base( MessageType.Result, messageCode, messageId, participantId )
        {
            ResultCode = resultCode;
        }


        public ResultMessage( MessageCode messageCode
                            , string messageId
                            , string participantId
                            , string correlationId
                            , long timestamp
                            , Result resultCode )
        : base( MessageType.Result, messageCode, messageId, participantId, correlationId, timestamp )
        {
            ResultCode = resultCode;
        }


        public ResultMessage( IMessageInfo msgInfo
                            , Result resultCode )
        : base( msgInfo )
        {
            // Only the message type is checked here, and the message code carried in msgInfo is
            // accepted as it is.
            if( msgInfo.MessageType != MessageType.Result ) { throw new System.ArgumentException( Resources.ProtocolEx_MT_not_match ); }
            ResultCode = resultCode;
        }
    }
}
