/*
 * Declares how a raw message string becomes an IModelApiMessage, using a settable DTO converter.
 */
namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    internal interface IMessageDeserializer
    {
        void SetDtoConverter(Data.Shared.IModelApiDtoConverter dtoConverter);

        IModelApiMessage DeserializeMessage(string message);
    }
}
