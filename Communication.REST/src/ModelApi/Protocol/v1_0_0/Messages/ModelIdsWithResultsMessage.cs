/*
 * Message of type ModelIdsWithResults that reports one Result per model, naming each model by its
 * ID rather than sending it whole. Two constructors build the header from fields. The third adopts
 * an IMessageInfo and checks that its type is ModelIdsWithResults. All three reject a null list.
 */
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using System;
using System.Collections.Generic;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class ModelIdsWithResultsMessage : AbstractMessage
    {
        /// <summary>
        /// Gets a list of pairs from models- and its result. 
        /// The model is represented by its ID.
        /// </summary>
        public IReadOnlyList<(string modelId, Result result)> ModelIdsAndResults { get; }

        /// <summary>
        /// Initializes a new <see cref="ModelIdsWithResultsMessage"/> 
        /// with a set of messageCode, messageId, participantId and a list of models and results.
        /// </summary>
        public ModelIdsWithResultsMessage( MessageCode messageCode
                                         , string messageId
                                         , string participantId
                                         , IReadOnlyList<(string ModelId, Result)> modelIdsAndResults )
        : base( MessageType.ModelIdsWithResults, messageCode, messageId, participantId )
        {
            this.ModelIdsAndResults = modelIdsAndResults ?? throw new ArgumentNullException(nameof(modelIdsAndResults));
        }


        public ModelIdsWithResultsMessage( MessageCode messageCode
                                         , string messageId
                                         , string participantId
                                         , string correlationId
                                         , long timestamp
                                         , IReadOnlyList<(string ModelId, Result)> modelIdsAndResults )
        : base( MessageType.ModelIdsWithResults, messageCode, messageId, participantId, correlationId, timestamp )
        {
            this.ModelIdsAndResults = modelIdsAndResults ?? throw new ArgumentNullException(nameof(modelIdsAndResults));
        }


        public ModelIdsWithResultsMessage( IMessageInfo messageInfo
                                         , IReadOnlyList<(string ModelId, Result)> modelIdsAndResults )
        : base( messageInfo )
        {
            // Throws ArgumentException with the shared resource message when a header of another
            // type is passed, such as one for a Models message.
            if( messageInfo.MessageType != MessageType.ModelIdsWithResults ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }

            this.ModelIdsAndResults = modelIdsAndResults ?? throw new ArgumentNullException(nameof(modelIdsAndResults));
        }
    }
}
