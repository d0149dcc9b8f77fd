/*
 * Message of type Properties that carries a list of Property entries, each an Accessor pointing at
 * one member of one model plus that member's value. Two constructors set the type themselves from
 * explicit header fields. The third adopts an IMessageInfo and throws ArgumentException unless its
 * type is Properties.
 */
using System.Collections.Generic;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class PropertiesMessage : AbstractMessage
    {
        /// <summary>
        /// Property is a readonly struct, so each list entry is a value copy, while its Value stays
        /// an untyped object reference.
        /// </summary>
        public IReadOnlyList<Property> Properties { get; }



        /// <summary>
        /// Initializes a new <see cref="PropertiesMessage"/>.
        /// </summary>
        public PropertiesMessage( MessageCode messageCode
                                , string messageId
                                , string participantId
                                , IReadOnlyList<Property> properties)
        : base( MessageType.Properties, messageCode, messageId, participantId )
        {
            this.Properties = properties;
        }


        public PropertiesMessage( MessageCode messageCode
                                , string messageId
                                , string participantId
                                , string correlationId
                                , long timestamp
                                , IReadOnlyList<Property> properties )
        : base( MessageType.Properties, messageCode, messageId, participantId, correlationId, timestamp )
        {
            this.Properties = properties;
        }


        public PropertiesMessage( IMessageInfo messageInfo
                                , IReadOnlyList<Property> properties )
        : base( messageInfo )
        {
            if( messageInfo.MessageType != MessageType.Properties ) { throw new System.ArgumentException( Resources.ProtocolEx_MT_not_match ); }
            this.Properties = properties;
        }
    }
}
