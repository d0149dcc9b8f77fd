/*
 * Message of type ModelChanges that carries a list of ModelChange entries, each holding a change
 * code, the affected model and the time of the change. The first two constructors set the type
 * themselves. The third takes a prebuilt header and throws ArgumentException if its type is not
 * ModelChanges. Every constructor throws ArgumentNullException for a null list but accepts an
 * empty one.
 */
using System;
using System.Collections.Generic;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class ModelChangesMessage : AbstractMessage
    {
        public IReadOnlyList<ModelChange> Changes { get; }



        /// <summary>
        /// Initializes a new <see cref="ModelChangesMessage"/> with a set of messageCode, messageId, participantId and a list of <see cref="ModelChange"/>.
        /// </summary>
        public ModelChangesMessage( MessageCode messageCode
                                  , string messageId
                                  , string participantId
                                  , IReadOnlyList<ModelChange> changes )
        : base( MessageType.ModelChanges, messageCode, messageId, participantId )
        {
            this.Changes = changes ?? throw new ArgumentNullException(nameof(changes));
        }


        public ModelChangesMessage( MessageCode messageCode
                                  , string messageId
                                  , string participantId
                                  , string correlationId
                                  , long timestamp
                                  , IReadOnlyList<ModelChange> changes )
        : base( MessageType.ModelChanges, messageCode, messageId, participantId, correlationId, timestamp )
        {
            this.Changes = changes ?? throw new ArgumentNullException(nameof(changes));
        }


        public ModelChangesMessage( IMessageInfo msgInfo
                                  , IReadOnlyList<ModelChange> changes )
        : base( msgInfo )
        {
            // The check follows the base call, so the header has already been handed to the base
            // class by the time a mismatch throws.
            if( msgInfo.MessageType != MessageType.ModelChanges ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }

            this.Changes = changes ?? throw new ArgumentNullException(nameof(changes));
        }
        

        /// <summary>
        /// The time of each entry is a DateTime, separate from the long timestamp in the message
        /// header, so entries in one message can carry different times. Because this is a readonly
        /// struct, default(ModelChange) has a null Model.
        /// </summary>
        internal readonly struct ModelChange
        {
            public ModelChange(ChangeCode changeCode, IBaseModel model, DateTime timestamp)
            {
                this.ChangeCode = changeCode;
                this.Model      = model;
                this.Timestamp  = timestamp;
            }

            public ChangeCode ChangeCode { get; }

            public IBaseModel Model { get; }

            public DateTime Timestamp { get; }
        }
    }
}
