/*
 * Message of type Text that carries one string. Each constructor fixes or checks the type as the
 * other message classes do, and the third throws ArgumentException for an IMessageInfo of another
 * type.
 */
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using System;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class TextMessage : AbstractMessage
    {
        /// <summary>
        /// Assigned as passed by every constructor, so an empty or null string is not rejected
        /// here.
        /// </summary>
        public string Text { get; }



        /// <summary>
        /// Initializes a new <see cref="TextMessage"/>.
        /// </summary>
        public TextMessage( MessageCode messageCode
                          , string messageId
                          , string participantId
                          , string text)
        : base( MessageType.Text, messageCode, messageId, participantId )
        {
            Text = text;
        }


        /// <summary>
        /// correlationId and timestamp are forwarded unchanged to the base constructor, while the
        /// type is fixed to Text.
        /// </summary>
        public TextMessage( MessageCode messageCode
                          , string messageId
                          , string participantId
                          , string correlationId
                          , long timestamp
                          , string text )
        : base( MessageType.Text, messageCode, messageId, participantId, correlationId, timestamp )
        {
            Text = text;
        }


        public TextMessage( IMessageInfo msgInfo
                          , string text )
        : base( msgInfo )
        {
            if( msgInfo.MessageType != MessageType.Text ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }
            Text = text;
        }
    }
}
