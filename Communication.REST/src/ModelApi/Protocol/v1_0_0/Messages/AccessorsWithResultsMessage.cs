/*
 * Message of type AccessorsWithResults that pairs each Accessor, which is a parent model ID plus a
 * member name, with a Result. Each of the three constructors fixes or checks the message type and
 * throws ArgumentNullException for a null list. They differ only in how the header is supplied.
 */
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using System;
using System.Collections.Generic;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal class AccessorsWithResultsMessage : AbstractMessage
    {
        /// <summary>
        /// Tuple element names exist only at compile time, so callers read .accessor and .result
        /// here even though the constructors take an unnamed (Accessor, Result) list. The list
        /// reference is kept as passed.
        /// </summary>
        public IReadOnlyList<(Accessor accessor, Result result)> AccessorsWithResults { get; }

        public AccessorsWithResultsMessage( MessageCode messageCode
                                          , string messageId
                                          , string participantId
                                          , IReadOnlyList<(Accessor, Result)> accessorsWithResults )
        : base( MessageType.AccessorsWithResults, messageCode, messageId, participantId )
        {
            this.AccessorsWithResults = accessorsWithResults ?? throw new ArgumentNullException(nameof(accessorsWithResults));
        }


        public AccessorsWithResultsMessage( MessageCode messageCode
                                          , string messageId
                                          , string participantId
                                          , string correlationId
                                          , long timestamp
                                          , IReadOnlyList<(Accessor, Result)> accessorsWithResults )
        : base( MessageType.AccessorsWithResults, messageCode, messageId, participantId, correlationId, timestamp )
        {
            this.AccessorsWithResults = accessorsWithResults ?? throw new ArgumentNullException(nameof(accessorsWithResults));
        }


        public AccessorsWithResultsMessage( IMessageInfo messageInfo
                                          , IReadOnlyList<(Accessor, Result)> accessorsWithResults )
        : base( messageInfo )
        {
            // The header comes from outside, so its type is checked here. This check runs after
            // the base constructor has already received messageInfo.
            if( messageInfo.MessageType != MessageType.AccessorsWithResults ) { throw new ArgumentException( Resources.ProtocolEx_MT_not_match ); }

            this.AccessorsWithResults = accessorsWithResults ?? throw new ArgumentNullException(nameof(accessorsWithResults));
        }
    }
}
