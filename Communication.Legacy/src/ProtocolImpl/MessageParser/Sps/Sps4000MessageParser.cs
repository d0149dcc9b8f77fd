/*
 * Decodes reply payloads for this parser variant by overriding hooks of AbstractMessageParser.
 * Each method checks the payload length, walks the payload with ParserUtil on a shared offset, and
 * hands the filled reply with an ErrorCode to MessageCallback, returning false on format errors. A
 * parameter value is read as a number or as free text. Which one depends on a list of parameter
 * IDs supplied through SetFreeTextStringParameterIdsHint, and that list is swapped and read under
 * a lock. Context.IsIdBasedProtocolEnabled decides how limit IDs are decoded and whether older
 * boilers are treated as sending a manufacturer ID in the boiler number slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using Communication.Legacy.State;
using Common.Util;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Sps;

internal sealed class Sps4000MessageParser : AbstractMessageParser
{
    /// <summary>
    /// IDs whose values are decoded as free text; the list is replaced as a whole, never changed in
    /// place, and read only under _freeTextStringParameterIdsLock.
    /// </summary>
    private List<ushort> _freeTextStringParameterIds = new();
    private readonly object _freeTextStringParameterIdsLock = new();

    public Sps4000MessageParser(Context context, IParsedMessageCallback callback) : base(context, callback)
    {
    }

    public override void SetFreeTextStringParameterIdsHint(IReadOnlyList<ushort> freeTextParameterIds)
    {
        lock (_freeTextStringParameterIdsLock)
        {
            // Copies the hint, so later changes to the caller's list have no effect on parsing.
            _freeTextStringParameterIds = new(freeTextParameterIds);
        }
    }

    protected override (bool, bool) ParseFramePayloadCustom(MessageParserDefs.MessageId msg, byte[] payload)
    {
        var raw_msg = (byte)msg;

        // Boiler Configuration(List)Entry Reply handling.
        var isBoilerConfigurationListEntry = raw_msg == 131
            || raw_msg == 132;

        if (isBoilerConfigurationListEntry)
        {
            // The logging context must be set before parsing, so that warnings raised by
            // ParserUtil name this message.
            ParserUtil.SetLoggingInfo(raw_msg, nameof(Sps4000MessageParserDefs.MessageName.BoilerConfigurationListEntry));
            return (true, ParseBoilerConfigurationListEntry(payload));
        }

        // Any other id is left unhandled and reported as (false, false).
        return (false, false);
    }

    protected override bool ParseParameterEntryPayload(byte[] payload)
    {
        var result = new ParameterListEntryReply();
        var offset = 0;

        // A short list entry carries only Next; it is reported with EarlyEnd yet counts as
        // handled.
        if (IsShortListEntry(in payload))
        {
            ParserUtil.Parse(in payload, ref offset, ref result.Next);
            MessageCallback.Callback(result, ErrorCode.EarlyEnd);
            return true;
        }

        // Next, Id and the unit group byte must all be present before the type of entry can be
        // decided.
        if (4 > payload.Length)
        {
            LogError("Unexpected payload length.", $"Expected min: {4}, Actual: {payload.Length}");
            MessageCallback.Callback(result, ErrorCode.FormatError);
            return false;
        }

        var unitGroupRaw = (byte)0;
        ParserUtil.Parse(in payload, ref offset, ref result.Next);
        ParserUtil.Parse(in payload, ref offset, ref result.Id);
        ParserUtil.Parse(in payload, ref offset, ref unitGroupRaw);

        // Unit group 100 marks a string parameter, whose text always starts at byte 7 whatever the
        // bytes in between hold.
        var isStringParameter = 100 == unitGroupRaw;
        result.IsStringParameter = isStringParameter;

        if (isStringParameter)
        {
            offset = 7;

            // This fires for payloads of 6 bytes or fewer. The entry is still reported as Success,
            // with an empty string and unit 0, so that loading the list goes on. At exactly 7
            // bytes the parse below yields an empty string.
            if (offset - 1 >= payload.Length)
            {
                LogError("Unexpected payload length.", $"Expected min: {offset}, Actual: {payload.Length}");
                LogWarning("Setting parameter value to empty string value, so the loading of the parameter list will not fail (see log above)");
                result.Unit = new Variant<byte, string>((byte)0);
                result.RawValue.StringValue = string.Empty;
                MessageCallback.Callback(result, ErrorCode.Success);
                return true;
            }

            ParserUtil.Parse(in payload, ref offset, ref result.RawValue.StringValue);

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        // Numeric entries must be exactly 19 bytes long.
        if (19 != payload.Length)
        {
            LogError("Unexpected payload length.", $"Expected: {19}, Actual: {payload.Length}");
            MessageCallback.Callback(result, ErrorCode.FormatError);
            return false;
        }

        result.Unit = new Variant<byte, string>(unitGroupRaw);

        ParserUtil.Parse(in payload, ref offset, ref result.DecimalPlaces);
        ParserUtil.Parse(in payload, ref offset, ref result.Scale);

        ParserUtil.Parse(in payload, ref offset, ref result.RawValue.Value);

        ParserUtil.Parse(in payload, ref offset, ref result.MinValue);
        ParserUtil.Parse(in payload, ref offset, ref result.MaxValue);
        ParserUtil.Parse(in payload, ref offset, ref result.DefaultValue);

        // With the ID-based protocol the limit fields hold absolute parameter IDs; without it they
        // are signed offsets from Id.
        if (Context.IsIdBasedProtocolEnabled == true)
        {
            ParserUtil.Parse(in payload, ref offset, ref result.LimitMinValueId);
            ParserUtil.Parse(in payload, ref offset, ref result.LimitMaxValueId);
        }
        else
        {
            short minValueOffset = 0;
            short maxValueOffset = 0;

            ParserUtil.Parse(in payload, ref offset, ref minValueOffset);
            ParserUtil.Parse(in payload, ref offset, ref maxValueOffset);

            // Offset 0 means no limit and leaves LimitMinValueId untouched. Id 500 with offset -2
            // gives 498, while Id 1 with offset -5 gives -4, which is rejected with FormatError.
            if (minValueOffset != 0)
            {
                var min = result.Id + minValueOffset;

                if (min < 0 || min > UInt16.MaxValue)
                {
                    Logger.Error($"[{nameof(Sps4000MessageParser)}.{nameof(ParseParameterEntryPayload)}] Resulting min value ID does not fit in an UInt16: {min}");
                    MessageCallback.Callback(result, ErrorCode.FormatError);
                    return false;
                }

                result.LimitMinValueId = Convert.ToUInt16(min);
            }

            // Same rule for the max limit: Id 65535 with offset 1 exceeds UInt16 and fails.
            if (maxValueOffset != 0)
            {
                var max = result.Id + maxValueOffset;

                if (max < 0 || max > UInt16.MaxValue)
                {
                    Logger.Error($"[{nameof(Sps4000MessageParser)}.{nameof(ParseParameterEntryPayload)}] Resulting max value ID does not fit in an UInt16: {max}");
                    MessageCallback.Callback(result, ErrorCode.FormatError);
                    return false;
                }

                result.LimitMaxValueId = Convert.ToUInt16(max);
            }
        }

        MessageCallback.Callback(result, ErrorCode.Success);
        return true;
    }

    protected override bool ParseParameterByIdPayload(byte[] payload)
    {
        // Using this is ok, because there are some nasty hacks used, where we don't know, if the payload is okay till
        // we parse it. In this case, we don't have an Id how to set the entry :(
        var result = new ParameterListEntryReply();

        if (payload.Length < 1)
        {
            MessageCallback.Callback(result, ErrorCode.FormatError);
            return false;
        }

        // A first byte of 0 or 1 means the fields start right after it; any other first byte
        // shifts every later field by one. Id then sits at 1 + shift and the value at 7 + shift.
        var isStringParameter = payload[0] == 0 || payload[0] == 1;
        var isStringParameterOffsetted = isStringParameter ? 0 : 1;

        int minPayloadLength = sizeof(byte) + sizeof(ushort);
        // At least the lead byte and the two-byte Id are required, plus the shift: 3 or 4 bytes.
        if (payload.Length < minPayloadLength + isStringParameterOffsetted)
        {
            LogError("Unexpected payload length.", $"Expected minimum: {11 + isStringParameterOffsetted}, Actual: {payload.Length}");
            MessageCallback.Callback(result, ErrorCode.FormatError);
            return false;
        }

        var offset = 1 + isStringParameterOffsetted;
        ParserUtil.Parse(in payload, ref offset, ref result.Id);

        bool isFreeTextStringParameter;
        lock (_freeTextStringParameterIdsLock)
        {
            // Whether the value is text depends only on the hinted ID list, not on the payload.
            isFreeTextStringParameter = _freeTextStringParameterIds.Contains(result.Id);
        }

        if (isFreeTextStringParameter)
        {
            // Free text runs from 7 + shift to the end; a payload that ends there or earlier gives
            // an empty string instead of an error.
            offset = 7 + isStringParameterOffsetted;

            if (payload.Length <= offset)
            {
                result.RawValue.StringValue = string.Empty;
            }
            else
            {
                ParserUtil.Parse(in payload, ref offset, ref result.RawValue.StringValue);
            }
        }
        else
        {
            // Adds up to 9 bytes plus the shift, e.g. 10 when the first byte is 5.
            var minPayloadLengthForValue = sizeof(byte) + sizeof(ushort) + sizeof(byte) + sizeof(byte) + sizeof(short) + sizeof(short) + isStringParameterOffsetted;
            if (minPayloadLengthForValue > payload.Length)
            {
                LogError("Unexpected payload length.", $"Expected minimum: {minPayloadLengthForValue}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            offset = 7 + isStringParameterOffsetted;
            ParserUtil.Parse(in payload, ref offset, ref result.RawValue.Value);
        }

        MessageCallback.Callback(result, ErrorCode.Success);
        return true;
    }

    protected override bool ParseParameterChangedPayload(byte[] payload)
    {
        var offset = 0;
        var result = new ParameterChangedReply();

        // ParamId takes the first two bytes; anything shorter is rejected.
        if (2 > payload.Length)
        {
            LogError("Unexpected payload length.", $"Expected minimum: {2}, Actual: {payload.Length}");
            MessageCallback.Callback(result, ErrorCode.FormatError);
            return false;
        }

        ParserUtil.Parse(in payload, ref offset, ref result.ParamId);

        bool isFreeTextStringParameter;
        lock (_freeTextStringParameterIdsLock)
        {
            isFreeTextStringParameter = _freeTextStringParameterIds.Contains(result.ParamId);
        }

        // Free-text parameters take every byte after the ID as the string, possibly empty. Numeric
        // ones need at least 4 bytes, with the value read from byte 2.
        if (isFreeTextStringParameter == true)
        {
            ParserUtil.Parse(in payload, ref offset, ref result.RawValue.StringValue);
        }
        else
        {
            if (sizeof(ushort) + sizeof(short) > payload.Length)
            {
                LogError("Unexpected payload length.", $"Expected: {sizeof(ushort) + sizeof(short)}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(in payload, ref offset, ref result.RawValue.Value);
        }

        MessageCallback.Callback(result, ErrorCode.Success);
        return true;
    }

    protected override string ParseCurrentValueEntryPayloadLegacyUnits(byte unitByte, short scale, short visuScale)
    {
        // Falls back to the unit byte read as one character, so 0x43 gives "C"; scale and
        // visuScale are ignored.
        Logger.Warn($"[{nameof(Sps4000MessageParser)}] Using not implemented legacy unit mechanism!");
        return ((char)unitByte).ToString();
    }

    private bool ParseBoilerConfigurationListEntry(byte[] payload)
    {
        // The payload is one Next byte followed by 9-byte entries: 1 byte gives no entries, 10
        // bytes give one, 19 bytes give two, and 18 bytes fail.
        const int entryPayloadLength = 9;
        var offset = 0;
        var result = new BoilerConfigurationEntryBatchReply();

        if (payload.Length < 1 || ((payload.Length - 1) % entryPayloadLength) != 0)
        {
            LogError("Unexpected payload length.", "Actual: " + payload.Length + ", Expected: 1 + multiple of " + entryPayloadLength);
            MessageCallback?.Callback(result, ErrorCode.FormatError);
            return false;
        }

        ParserUtil.Parse(in payload, ref offset, ref result.NextEntry);

        // The count comes from the length check above, so the loop never reads past the payload.
        var entriesCount = (payload.Length - 1) / entryPayloadLength;
        result.Entries = new BoilerConfigurationEntry[entriesCount];
        for (int i = 0; i < entriesCount; i++)
        {
            ParserUtil.Parse(in payload, ref offset, ref result.Entries[i].Group);
            ParserUtil.Parse(in payload, ref offset, ref result.Entries[i].Code);
            ParserUtil.Parse(in payload, ref offset, ref result.Entries[i].Options);
        }

        MessageCallback?.Callback(result, ErrorCode.Success);
        return true;
    }

    protected override Version ParseSystemVersion(byte[] payload, DateTime? releaseDate)
    {
        // Needs at least 4 bytes. Bytes 2 and 3 form a BCD build number with byte 3 high, so 0x34
        // and 0x12 give 0x1234 and build 1234. A non-BCD nibble throws FormatException, and the
        // fourth version component is -1.
        var major = payload[0];
        var minor = payload[1];
        var residual = payload[2];

        var build = MessageParserUtil.ConvertBcdToUShort((ushort)((payload[3] << 8) | residual));

        return new Version(major, minor, build, -1, releaseDate);
    }

    protected override bool ParseCustomerAndBoilerDataPayload(byte[] payload)
    {
        var offset = 0;
        var result = new CustomerAndBoilerIdsReply();

        // Only 8 or 12 bytes are valid: customer number, then boiler number, then an equipment
        // number in the 12-byte form.
        if (8 != payload.Length && 12 != payload.Length)
        {
            LogError("Unexpected payload length.", $"Expected: {8} or {12}, Actual: {payload.Length}");
            MessageCallback.Callback(result, ErrorCode.FormatError);
            return false;
        }

        ParserUtil.Parse(in payload, ref offset, ref result.CustomerNumber);

        var isSendingManufacturerInsteadBoilerId = false;

        // Protocol seems broken for protocol V40.34 and older
        if (!Context.IsIdBasedProtocolEnabled)
        {
            // This check runs only when the ID-based protocol is off; a boiler matched as C70 or
            // C80 by its reported version gets its second field read as EquipmentNumberSap.
            var isC70 = LegacySoftwareVersionDeviceTypesMapping.IsSps4000C70(ConnectedBoilerVersion);
            var isC80 = LegacySoftwareVersionDeviceTypesMapping.IsSps4000C80(ConnectedBoilerVersion);
            isSendingManufacturerInsteadBoilerId = isC70 || isC80;
        }

        result.IsSendingManufacturerInsteadBoilerId = isSendingManufacturerInsteadBoilerId;
        if (isSendingManufacturerInsteadBoilerId)
        {
            // in that case we can't use result.BoilerNumber,
            // because it would show the manufacturer id
            // so we have to parse it ourself and show it on a different property
            result.BoilerNumber = UInt32.MinValue;

            // The field after the customer number goes to EquipmentNumberSap whether the payload
            // has 8 or 12 bytes.
            ParserUtil.Parse(in payload, ref offset, ref result.EquipmentNumberSap);
            result.IncludesEquipmentNumberSap = true;
        }
        else
        {
            ParserUtil.Parse(in payload, ref offset, ref result.BoilerNumber);

            if (12 == payload.Length)
            {
                ParserUtil.Parse(in payload, ref offset, ref result.EquipmentNumberSap);
                result.IncludesEquipmentNumberSap = true;
            }
            else
            {
                result.IncludesEquipmentNumberSap = false;
            }
        }

        MessageCallback.Callback(result, ErrorCode.Success);
        return true;
    }
}
