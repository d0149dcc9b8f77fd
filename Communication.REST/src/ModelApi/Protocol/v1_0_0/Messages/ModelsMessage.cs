/*
 * Message of type Models that carries whole IBaseModel instances. Two constructors build the
 * header from messageCode, messageId and participantId, and one of them also takes correlationId
 * and timestamp. The third adopts an IMessageInfo and throws ArgumentException unless its type is
 * Models.
 */
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using System;
using System.Collections.Generic;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class ModelsMessage : AbstractMessage
    {
        /// <summary>
        /// Gets the models of this message.
        /// </summary>
        public IReadOnlyList<IBaseModel> BaseModels { get; }


        /// <summary>
        /// Initializes a new <see cref="ModelsMessage"/> 
        /// with a set of messageCode, messageId, participantId and models.
        /// </summary>
        public ModelsMessage( MessageCode messageCode
                            , string messageId
                            , string participantId
                            , IReadOnlyList<IBaseModel> models )
        : base( MessageType.Models, messageCode, messageId, participantId )
        {
            // A null list throws ArgumentNullException, but an empty list is allowed, so a message
            // with zero models is valid.
            this.BaseModels = models ?? throw new ArgumentNullException(nameof(models));
        }


        public ModelsMessage( MessageCode messageCode
                            , string messageId
                            , string participantId
                            , string correlationId
                            , long timestamp
                            , IReadOnlyList<IBaseModel> models )
        : base( MessageType.Models, messageCode, messageId, participantId, correlationId, timestamp )
        {
            // This works like the first overload, except that correlationId and timestamp go to
            // the base constructor as given.
            this.BaseModels = models ?? throw new ArgumentNullException(nameof(models));
        }


        public ModelsMessage( IMessageInfo msgInfo
                            , IReadOnlyList<IBaseModel> models )
        : base( msgInfo )
        {
            // This check, like the null check below it, runs only after the base constructor has
            // taken msgInfo.
            if( msgInfo.MessageType != MessageType.Models ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }

            this.BaseModels = models ?? throw new ArgumentNullException(nameof(models));
        }
    }
}
