namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// Framing bytes of the legacy protocol. A frame starts with the start word 0x02 0xFD; from the
/// third byte on, every byte listed in <see cref="ALL"/> is sent as its two-byte replacement, so
/// the start word never appears inside a frame. The escape lead byte escapes itself.
/// </summary>
internal static class ControlCharacters
{
    public const byte FIRST_BYTE_START_WORD = 0x02;
    public const byte SECOND_BYTE_START_WORD = 0xFD;

    private const byte ESCAPE = 0x10;

    internal readonly record struct ControlCharacter(byte Value, byte Replacement1, byte Replacement2);

    public static readonly IReadOnlyList<ControlCharacter> ALL = new[]
    {
        new ControlCharacter(FIRST_BYTE_START_WORD, ESCAPE, 0x22),
        new ControlCharacter(ESCAPE, ESCAPE, 0x30),
    };

    /// <summary>Byte to escape → its replacement.</summary>
    public static readonly IReadOnlyDictionary<byte, ControlCharacter> REPLACEMENTS = ALL.ToDictionary(x => x.Value);

    /// <summary>First bytes of the replacements: a received one starts a two-byte sequence.</summary>
    public static readonly IReadOnlySet<byte> REVERSE_FIRST_BYTES = ALL.Select(x => x.Replacement1).ToHashSet();
}
