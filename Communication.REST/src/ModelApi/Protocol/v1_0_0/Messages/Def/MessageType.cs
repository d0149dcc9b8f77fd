using Newtonsoft.Json;

using Utils = Communication.REST.Utils;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def
{
    /// <summary>
    /// Names it cannot match are read as Unknown.
    /// </summary>
    [JsonConverter(typeof(Utils.Json.SafeStringEnumConverter), MessageType.Unknown)]
    internal enum MessageType
    {
        ModelIds,

        ModelIdsWithResults,

        ModelTypes,

        Models,

        ModelsWithResults,

        ModelChanges,

        Text,

        Custom,
        
        Result,

        Properties,

        AccessorsWithResults,

        /// <summary>
        /// Kept at int.MaxValue so it stays clear of the implicit values 0 to 10.
        /// </summary>
        Unknown = int.MaxValue, //Default value used by safe string enum converters, to be backward compatible with newer producers
    }
}
