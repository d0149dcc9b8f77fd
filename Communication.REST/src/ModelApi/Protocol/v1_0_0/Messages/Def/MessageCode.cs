using Newtonsoft.Json;
using Utils = Communication.REST.Utils;

namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def
{
    /// <summary>
    /// Names it cannot match are read as Unknown.
    /// </summary>
    [JsonConverter(typeof(Utils.Json.SafeStringEnumConverter), MessageCode.Unknown)]
    internal enum MessageCode
    {
        Add, //value 0 to be compatible to javascript

        Remove,

        Get,

        /// <summary>
        /// Set is pinned to 11 while Subscribe restarts the count at 3, giving Subscribe 3 through
        /// Custom 10, so no two codes share a number.
        /// </summary>
        Set = 11,

        Subscribe = 3,

        Unsubscribe,

        Changes,

        Error,

        Login,

        Logout,

        Event,

        Custom,

        Unknown = int.MaxValue, //Default value used by safe string enum converters, to be backward compatible with newer producers
    }
}
