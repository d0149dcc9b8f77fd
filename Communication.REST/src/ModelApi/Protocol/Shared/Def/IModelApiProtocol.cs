/*
 * Groups one protocol version's builder, interpreter and string conversion under a Version. It
 * holds a settable ParticipantId and DtoConverter, which the builder and interpreter also accept.
 */
using System;

namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    internal interface IModelApiProtocol
    {
        Version Version { get; }

        public string ParticipantId { get; set; }

        public Data.Shared.IModelApiDtoConverter DtoConverter { get; set; }

        IMessageBuilder MessageBuilder { get; }

        IMessageInterpreter MessageInterpreter { get; }

        IModelApiMessage DeserializeMessage(string message);

        string SerializeMessage(IModelApiMessage message);
    }
}
