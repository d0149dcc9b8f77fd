/*
 * Extends IModelApiMessage with the v1.0.0 header fields: message type, message code, participant
 * id and correlation id.
 */
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    internal interface IMessageInfo : IModelApiMessage
    {
        MessageType MessageType { get; }
        
        MessageCode MessageCode { get; }
        
        string ParticipantId { get; }
        
        string CorrelationId { get; }
        
    }
}
