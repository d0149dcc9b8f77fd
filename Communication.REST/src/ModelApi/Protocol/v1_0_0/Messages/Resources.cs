namespace Communication.REST.ModelApi.Protocol.v1_0_0.Messages
{
    /// <summary>
    /// Exception texts of the version 1.0.0 messages.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Thrown when a message is built from a header whose message type is not its own.
        /// </summary>
        public static string ProtocolEx_MT_not_match => "The message type of the header does not match the message.";
    }
}
