using System;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.State;

namespace Communication.REST.ModelApi.Protocol
{
    /// <summary>
    /// Picks the model API protocol implementation for the version the controller reports and
    /// hands it the DTO converter of the data version.
    /// </summary>
    internal static class ModelApiProtocolFactory
    {
        /// <summary>
        /// The only protocol version implemented; any 1.0.x is served by it.
        /// </summary>
        private static readonly Version SUPPORTED_VERSION = new Version(1, 0, 0);

        /// <exception cref="VersionNotSupportedException">If major and minor are not 1.0.</exception>
        public static IModelApiProtocol GetApi(Context context, Version version, IModelApiDtoConverter dtoConverter)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            if (version.Major != SUPPORTED_VERSION.Major || version.Minor != SUPPORTED_VERSION.Minor)
            {
                throw new VersionNotSupportedException("Model API protocol version " + version + " not supported.",
                    SUPPORTED_VERSION, SUPPORTED_VERSION, version);
            }

            return new v1_0_0.ModelApiImpl(context) { DtoConverter = dtoConverter };
        }
    }
}
