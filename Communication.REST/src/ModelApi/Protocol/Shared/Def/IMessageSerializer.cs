/*
 * Declares how an IModelApiMessage is turned into a string.
 */
namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    internal interface IMessageSerializer
    {
        string SerializeMessage(IModelApiMessage message);
    }
}
