/*
 * Ties protocol version 1.0.0 to its message builder, interpreter, serializer and deserializer by
 * handing them to AbstractModelApi; the shared Context goes to every component except the builder.
 */
using System;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.v1_0_0.Json;
using Communication.REST.State;

namespace Communication.REST.ModelApi.Protocol.v1_0_0
{
    internal class ModelApiImpl : AbstractModelApi
    {
        private const int VERSION_MAJOR = 1;
        private const int VERSION_MINOR = 0;
        private const int VERSION_BUILD = 0;
        
        public ModelApiImpl(Context context)
            : base(new Version(VERSION_MAJOR, VERSION_MINOR, VERSION_BUILD),
                new MessageBuilder(),
                new MessageInterpreter(context),
                new MessageSerializer(context),
                new MessageDeserializer(context))
        {
        }
    }
}
