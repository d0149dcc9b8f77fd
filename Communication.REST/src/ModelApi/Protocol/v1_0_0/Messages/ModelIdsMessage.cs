/*
 * Message of type ModelIds that refers to models only by their string IDs. Each constructor throws
 * ArgumentNullException for a null ID list. The header comes either from explicit fields, with or
 * without a correlation ID and timestamp, or from an IMessageInfo whose type must be ModelIds.
 */
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using System;
using System.Collections.Generic;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class ModelIdsMessage : AbstractMessage
    {

        /// <summary>
        /// The IDs are not checked for null, empty or duplicate entries, and the list is stored as
        /// passed.
        /// </summary>
        public IReadOnlyList<string> Ids { get; }


        /// <summary>
        /// Initializes a new <see cref="ModelIdsMessage"/> 
        /// with a set of messageCode, messageId, participantId and models.
        /// </summary>
        public ModelIdsMessage( MessageCode messageCode
                              , string messageId
                              , string participantId
                              , IReadOnlyList<string> ids )
        : base( MessageType.ModelIds, messageCode, messageId, participantId )
        {
            this.Ids = ids ?? throw new ArgumentNullException(nameof(ids));
        }


        /// <summary>
        /// This overload passes correlationId and timestamp straight to the base constructor
        /// instead of leaving them to it.
        /// </summary>
        public ModelIdsMessage( MessageCode messageCode
                              , string messageId
                              , string participantId
                              , string correlationId
                              , long timestamp
                              , IReadOnlyList<string> ids )
        : base( MessageType.ModelIds, messageCode, messageId, participantId, correlationId, timestamp )
        {
            this.Ids = ids ?? throw new ArgumentNullException(nameof(ids));
        }


        public ModelIdsMessage( IMessageInfo messageInfo
                              , IReadOnlyList<string> ids )
        : base( messageInfo )
        {
            if( messageInfo.MessageType != MessageType.ModelIds ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }

            this.Ids = ids ?? throw new ArgumentNullException(nameof(ids));
        }
    }
}
