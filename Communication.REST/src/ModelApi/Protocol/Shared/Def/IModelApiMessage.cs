/*
 * Minimal contract for every protocol message: an identifier and a numeric timestamp.
 */
namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    internal interface IModelApiMessage
    {
        string MessageId { get; }
        
        long Timestamp { get; }
        
    }
}
