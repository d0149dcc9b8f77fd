using Newtonsoft.Json;

using Utils = Communication.REST.Utils;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def
{
    /// <summary>
    /// Names it cannot match are read as Unknown instead of throwing.
    /// </summary>
    [JsonConverter(typeof(Utils.Json.SafeStringEnumConverter), ChangeCode.Unknown)]
    internal enum ChangeCode
    {
        /// <summary>
        /// None is 0, so an unset field reads as None.
        /// </summary>
        None, //Used if this enum value has not been set or verified
        
        Add,

        Remove,

        Set,

        Clear,

        /// <summary>
        /// Kept at int.MaxValue so it stays clear of every real code.
        /// </summary>
        Unknown = int.MaxValue, //Default value used by safe string enum converters, to be backward compatible with newer producers
    }
}
