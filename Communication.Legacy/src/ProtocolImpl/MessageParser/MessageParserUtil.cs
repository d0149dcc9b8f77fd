/*
 * Decodes big-endian fields from message payload byte arrays into typed values, and writes parse
 * warnings and errors tagged with the message currently being parsed. Each Parse overload reads at
 * offset, writes target and advances offset by the bytes it consumed. Callers chain calls on one
 * shared offset to walk a payload field by field. On little-endian hosts, multi-byte reads reverse
 * the bytes inside the caller's array before converting, so parsing alters the buffer.
 * SetLoggingInfo should run before a message is parsed so that warnings raised by the enum
 * overloads name that message, and static helpers convert BCD values and packed heating times.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using Communication.Legacy.ProtocolImpl.MessageParser.Common;

using Common.Util;

using Logging;

using log4net;

namespace Communication.Legacy.ProtocolImpl.MessageParser;

internal class MessageParserUtil
{
    /// <summary>
    /// Message context shown in every log line, set by SetLoggingInfo; while
    /// _currentCustomMessageName is null the enum name of _currentMessageId is printed instead.
    /// </summary>
    private MessageParserDefs.MessageId _currentMessageId;
    private string? _currentCustomMessageName;
    private readonly ILog _logger;

    public MessageParserUtil(ILog? logger)
    {
        // Falls back to the shared default logger when none is passed, so _logger is never null in
        // the log methods.
        _logger = logger ?? Logger.Default();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Parse(in byte[] bytes, ref int offset, ref ushort target)
    {
        // Payload integers are big-endian; on little-endian hosts the two bytes are swapped inside
        // the caller's array before BitConverter reads them, e.g. 01 02 reads as 258. Because the
        // swap is in place, parsing the same bytes a second time reads them in the opposite order.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes, offset, sizeof(ushort));
        }

        target = BitConverter.ToUInt16(bytes, offset);

        offset += sizeof(ushort);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Parse(in byte[] bytes, ref int offset, ref short target)
    {
        // Same in-place big-endian handling as the ushort overload but signed, so bytes FF FE read
        // as -2.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes, offset, sizeof(short));
        }

        target = BitConverter.ToInt16(bytes, offset);

        offset += sizeof(short);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Parse(in byte[] bytes, ref int offset, ref byte target)
    {
        // A single byte needs no byte-order handling.
        target = bytes[offset];

        offset += sizeof(byte);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Parse(in byte[] bytes, ref int offset, ref int target)
    {
        // Four bytes are reversed in place, so 00 00 01 02 reads as 258.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes, offset, sizeof(int));
        }

        target = BitConverter.ToInt32(bytes, offset);

        offset += sizeof(int);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Parse(in byte[] bytes, ref int offset, ref uint target)
    {
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes, offset, sizeof(uint));
        }

        target = BitConverter.ToUInt32(bytes, offset);

        offset += sizeof(uint);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Parse(in byte[] bytes, ref int offset, ref bool target)
    {
        // Any nonzero byte reads as true; one byte is consumed.
        target = BitConverter.ToBoolean(bytes, offset);
        offset += sizeof(bool);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Parse(in byte[] bytes, ref int offset, ref string target)
    {
        // Consumes every remaining byte, so a string must be the last field of its payload; offset
        // ends at bytes.Length, and an offset already at the end yields an empty string.
        int length = bytes.Length - offset;
        // Trailing NUL padding is removed first, then surrounding whitespace.
        target = ENCODING.GetString(bytes, offset, bytes.Length - offset).TrimEnd('\0').Trim();
        // Escaped percent signs are collapsed, e.g. "50%%" becomes "50%".
        target = target.Replace("%%", "%", StringComparison.Ordinal);
        offset += length;
    }

    public void Parse(in byte[] bytes, ref int offset, ref NextEntry target)
    {
        // Reads one byte; a value that NextEntry does not define is reported as a warning carrying
        // the current message context.
        byte value = bytes[offset];

        if (Enum.IsDefined(typeof(NextEntry), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(NextEntry)}!");
            target = NextEntry.No;
        }

        target = (NextEntry)value;
        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref MenuEntryDisplayType target)
    {
        // The warning for an undefined display type prints the byte both as hex and as a decimal
        // number.
        byte value = bytes[offset];

        if (Enum.IsDefined(typeof(MenuEntryDisplayType), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} ({value}) for enum type {nameof(MenuEntryDisplayType)}!");
            target = MenuEntryDisplayType.Unknown;
        }

        target = (MenuEntryDisplayType)value;
        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref Permission target)
    {
        // Unknown permission bytes are only logged; the raw byte is still cast and stored.
        byte value = bytes[offset];

        if (Enum.IsDefined(typeof(Permission), value) == false)
        {
            LogWarning($"Unknown value {value.ToHexString()} for enum type {nameof(Permission)}!");
        }

        target = (Permission)value;
        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref VisualizationStatusFlag target)
    {
        // No check at all: any combination of bits is cast straight to the flag type.
        byte value = bytes[offset];

        target = (VisualizationStatusFlag)value;
        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref AreaTypeFlags target)
    {
        byte value = bytes[offset];

        target = (AreaTypeFlags)value;

        // The byte stays stored as cast; a warning is logged only when GetFlags reports none of
        // the known flags set.
        var flags = target.GetFlags();

        if (flags.Any() == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(AreaTypeFlags)} (error entry logs)", $"None of the known enum flags was set!");
        }

        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref ErrorEvent target)
    {
        byte value = bytes[offset];

        if (Enum.IsDefined(typeof(ErrorEvent), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(ErrorEvent)} (error log entries)!");
            target = ErrorEvent.Unknown;
        }

        target = (ErrorEvent)value;
        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref ResetMethod target)
    {
        // A 16-bit big-endian enum: bytes are swapped in place like the ushort overload, and the
        // value is then checked against ResetMethod, consuming two bytes.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes, offset, sizeof(ushort));
        }

        var value = BitConverter.ToUInt16(bytes, offset);

        if (Enum.IsDefined(typeof(ResetMethod), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(ResetMethod)}!");
            target = ResetMethod.Unknown;
        }

        target = (ResetMethod)value;

        offset += sizeof(ushort);
    }

    public void Parse(in byte[] bytes, ref int offset, ref LanguageIndex target)
    {
        // One byte is read, and an undefined language index is logged.
        byte value = bytes[offset];

        if (Enum.IsDefined(typeof(LanguageIndex), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(LanguageIndex)}!");
            target = LanguageIndex.English;
        }

        target = (LanguageIndex)value;
        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref BoilerOnOff target)
    {
        // Two-byte big-endian value, handled like ResetMethod.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes, offset, sizeof(ushort));
        }

        var value = BitConverter.ToUInt16(bytes, offset);

        if (Enum.IsDefined(typeof(BoilerOnOff), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(BoilerOnOff)}!");
            target = BoilerOnOff.Unknown;
        }

        target = (BoilerOnOff)value;

        offset += sizeof(ushort);
    }

    public void Parse(in byte[] bytes, ref int offset, ref HeatingCircuitState target)
    {
        byte value = bytes[offset];

        if (Enum.IsDefined(typeof(HeatingCircuitState), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(HeatingCircuitState)}!");
            target = HeatingCircuitState.Unknown;
        }

        target = (HeatingCircuitState)value;
        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref WaterBoilerState target)
    {
        byte value = bytes[offset];

        if (Enum.IsDefined(typeof(WaterBoilerState), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(WaterBoilerState)}!");
            target = WaterBoilerState.Unknown;
        }

        target = (WaterBoilerState)value;
        offset += sizeof(byte);
    }

    public void Parse(in byte[] bytes, ref int offset, ref ButtonFunctionId target)
    {
        if (BitConverter.IsLittleEndian)
        {
            // Two-byte big-endian value, handled like ResetMethod.
            Array.Reverse(bytes, offset, sizeof(ushort));
        }

        var value = BitConverter.ToUInt16(bytes, offset);

        if (Enum.IsDefined(typeof(ButtonFunctionId), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(ButtonFunctionId)}!");
            target = ButtonFunctionId.Unknown;
        }

        target = (ButtonFunctionId)value;

        offset += sizeof(ushort);
    }

    public void Parse(in byte[] bytes, ref int offset, ref BoilerReleaseCode target)
    {
        if (BitConverter.IsLittleEndian)
        {
            // Two-byte big-endian value, handled like ResetMethod.
            Array.Reverse(bytes, offset, sizeof(ushort));
        }

        var value = BitConverter.ToUInt16(bytes, offset);

        if (Enum.IsDefined(typeof(BoilerReleaseCode), value) == false)
        {
            LogWarning($"Invalid value {value.ToHexString()} for enum type {nameof(BoilerReleaseCode)}!");
            target = BoilerReleaseCode.Unknown;
        }

        target = (BoilerReleaseCode)value;

        offset += sizeof(ushort);
    }

    /// <summary>
    /// Packed BCD has tens in the high nibble and units in the low one, so 0x42 gives 42; a nibble
    /// above 9, as in 0x4A, throws FormatException.
    /// </summary>
    public static byte ConvertBcdToByte(in byte bcd)
    {
        var tens = bcd >> 4;
        var units = bcd & 0x0F;
        if (tens > 9 || units > 9)
        {
            throw new FormatException($"Byte is not in BCD format");
        }
        return (byte)(10 * tens + units);
    }

    public static ushort ConvertBcdToUShort(in ushort bcd)
    {
        // The four nibbles from high to low are thousands, hundreds, tens and units, so 0x1234
        // gives 1234; any nibble above 9 throws.
        var thousands = bcd >> 12 & 0x0F;
        var hundreds = bcd >> 8 & 0x0F;
        var tens = bcd >> 4 & 0x0F;
        var units = bcd & 0x0F;
        if (thousands > 9 || hundreds > 9 || tens > 9 || units > 9)
        {
            throw new FormatException($"UShort is not in BCD format");
        }
        return (ushort)(1000 * thousands + 100 * hundreds + 10 * tens + units);
    }

    public static byte ConvertDecimalToBcd(in byte dec)
    {
        // Only 0 to 99 fit in two BCD digits: 42 becomes 0x42 and 100 throws.
        if (dec >= 100)
        {
            throw new FormatException($"Decimal value too big for 1 byte in BDC");
        }
        var tens = dec / 10;
        var units = dec % 10;
        return (byte)((tens << 4) + units);
    }

    public static HeatingTimePhase ConvertHeatingTime(int start, int end)
    {
        var enable = true;

        // Each input packs quarters in its tens and tens of minutes in its units digit, so 65
        // gives quarters 6 and minutes 50, that is 6*60+50 = 410.
        var quarters1 = start / 10;
        var minutes1 = (start % 10) * 10;

        var quarters2 = end / 10;
        var minutes2 = (end % 10) * 10;

        // Tolerate bad quarter values
        quarters1 %= 25;
        quarters2 %= 25;

        // A units digit of 9 gives 90 minutes, wrapped to 30, so 239 yields 23*60+30 = 1410.
        minutes1 %= 60;
        minutes2 %= 60;

        // Tolerate anything >24:00
        if(start > 240 || end > 240)
        {
            // An input above 240 disables the whole phase and zeroes both ends, e.g. (60, 250)
            // gives a disabled 0 to 0 phase; 240 itself is kept and yields 1440.
            enable = false;
            quarters1 = 0;
            quarters2 = 0;
            minutes1 = 0;
            minutes2 = 0;
        }

        var phase = new HeatingTimePhase
        {
            IsEnabled = enable,
            StartTotalMinutes = quarters1 * 60 + minutes1,
            EndTotalMinutes = quarters2 * 60 + minutes2
        };
        return phase;
    }

    public void SetLoggingInfo(MessageParserDefs.MessageId messageId)
    {
        // Clearing the custom name makes log lines fall back to the enum name of messageId.
        _currentMessageId = messageId;
        _currentCustomMessageName = null;
    }

    public void SetLoggingInfo(byte msgId, string customMessageName)
    {
        _currentCustomMessageName = customMessageName;
        // msgId need not match a named MessageId member; the custom name then identifies the
        // message in logs.
        _currentMessageId = (MessageParserDefs.MessageId)msgId;
    }

    public void LogError(string reason, string? additionalInfo = null)
    {
        // The id appears as the hex of its byte next to the name. The text is "Failed to parse
        // message 'name' (hex):", then a Reason line and, only when additionalInfo is given, an
        // Additional Info line.
        var currentMessageIdAsHex = ((byte)_currentMessageId).ToHexString();
        var currentMessageName = _currentCustomMessageName ?? _currentMessageId.ToString();

        var errorMessageBuilder = new StringBuilder();
        errorMessageBuilder.Append("Failed to parse message '");
        errorMessageBuilder.Append(currentMessageName);
        errorMessageBuilder.Append("' (");
        errorMessageBuilder.Append(currentMessageIdAsHex);
        errorMessageBuilder.Append("):\nReason: ");
        errorMessageBuilder.AppendLine(reason);
        if (additionalInfo != null)
        {
            errorMessageBuilder.Append("Additional Info: ");
            errorMessageBuilder.AppendLine(additionalInfo);
        }

        _logger.Error(errorMessageBuilder.ToString());
    }

    public void LogWarning(string reason, string? additionalInfo = null)
    {
        // Same layout as LogError but worded as a warning and written at Warn level.
        var currentMessageIdAsHex = ((byte)_currentMessageId).ToHexString();
        var currentMessageName = _currentCustomMessageName ?? _currentMessageId.ToString();

        var errorMessageBuilder = new StringBuilder();
        errorMessageBuilder.Append("Parsing message '");
        errorMessageBuilder.Append(currentMessageName);
        errorMessageBuilder.Append("' (");
        errorMessageBuilder.Append(currentMessageIdAsHex);
        errorMessageBuilder.Append(") with warnings:\nReason: ");
        errorMessageBuilder.AppendLine(reason);
        if (additionalInfo != null)
        {
            errorMessageBuilder.Append("Additional Info: ");
            errorMessageBuilder.AppendLine(additionalInfo);
        }

        _logger.Warn(errorMessageBuilder.ToString());
    }

    /// <summary>
    /// ISO-8859-1 decodes each byte to exactly one char, so the decoded length equals the number of
    /// bytes read.
    /// </summary>
    private static readonly Encoding ENCODING = Encoding.GetEncoding("ISO-8859-1");
}
