/*
 * Message of type ModelsWithResults that pairs each full IBaseModel with its Result, unlike
 * ModelIdsWithResultsMessage, which names models only by ID. Every constructor fixes or checks the
 * message type and throws ArgumentNullException for a null list.
 */
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using System;
using System.Collections.Generic;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class ModelsWithResultsMessage : AbstractMessage
    {
        /// <summary>
        /// Gets a list of pairs from models- and its result.
        /// </summary>
        public IReadOnlyList<(IBaseModel, Result)> ModelsAndResults { get; }

        /// <summary>
        /// Initializes a new <see cref="ModelsWithResultsMessage"/> 
        /// with a set of messageCode, messageId, participantId and a list of models and results.
        /// </summary>
        public ModelsWithResultsMessage( MessageCode messageCode
                                       , string messageId
                                       , string participantId
                                       , IReadOnlyList<(IBaseModel, Result)> modelsAndResults)
        : base( MessageType.ModelsWithResults, messageCode, messageId, participantId )
        {
            this.ModelsAndResults = modelsAndResults ?? throw new ArgumentNullException(nameof(modelsAndResults));
        }


        public ModelsWithResultsMessage( MessageCode messageCode
                                       , string messageId
                                       , string participantId
                                       , string correlationId
                                       , long timestamp
                                       , IReadOnlyList<(IBaseModel, Result)> modelsAndResults)
        : base( MessageType.ModelsWithResults, messageCode, messageId, participantId, correlationId, timestamp )
        {
            // correlationId and timestamp are forwarded unchanged to the base constructor.
            this.ModelsAndResults = modelsAndResults ?? throw new ArgumentNullException(nameof(modelsAndResults));
        }


        public ModelsWithResultsMessage( IMessageInfo messageInfo
                                       , IReadOnlyList<(IBaseModel, Result)> modelsAndResults )
        : base( messageInfo )
        {
            // A header of any type other than ModelsWithResults throws ArgumentException before
            // the list is stored, so the constructor returns no object in that case.
            if( messageInfo.MessageType != MessageType.ModelsWithResults ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }

            this.ModelsAndResults = modelsAndResults ?? throw new ArgumentNullException(nameof(modelsAndResults));
        }
    }
}
