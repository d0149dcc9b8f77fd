namespace Communication.Legacy.ProtocolImpl.MessageParser.Sps;

/// <summary>
/// Messages only the SPS 4000 parser reads (names for logging).
/// </summary>
internal static class Sps4000MessageParserDefs
{
    internal enum MessageName : byte
    {
        /// <summary>Configuration list entry, replied as 0x83 (first) or 0x84 (next).</summary>
        BoilerConfigurationListEntry = 0x83,
    }
}
