/*
 * Decodes reply payloads for the LTC3200 legacy protocol variant by overriding the parsing hooks
 * of AbstractMessageParser. Message id 1 is handled here as a ping; every other id is reported as
 * not handled, so the caller falls back to other parsing. Parameter list entries and
 * parameter-by-id replies are decoded field by field into a ParameterListEntryReply, including the
 * limit ids and the unit text, and then reported through MessageCallback.Callback with an
 * ErrorCode. Most other overrides compare the session's ConnectedBoilerVersion against per-message
 * minimums and only log. They then always hand the payload to the base implementation, so an old
 * or unknown version never stops a message from being parsed.
 */
namespace Communication.Legacy.ProtocolImpl.MessageParser.Ltc;

using Communication.Common.Data;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using global::Common.Util;
using Legacy.Resources;
using State;
using System;
using System.Collections.Generic;
using Version = Communication.Common.Data.Version;

/// <summary>
/// Implements the LTC3200 Legacy protocol specific message parsing.
/// </summary>
internal sealed class Ltc3200MessageParser : AbstractMessageParser
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Ltc3200MessageParser"/> class.
    /// </summary>
    /// <param name="context">[IN] The context for the current session.</param>
    /// <param name="callback">[IN] Reference to the callback.</param>
    public Ltc3200MessageParser(Context context, IParsedMessageCallback callback)
        : base(context, callback) {}

    /// <summary>
    /// The list is discarded and no member of this class reads it, so calling this has no effect on
    /// how this variant parses payloads.
    /// </summary>
    public override void SetFreeTextStringParameterIdsHint( IReadOnlyList<ushort> parameterIds ) { /* not needed for this variant */ }

    /// <summary>
    /// Parses the specified message.<br></br>
    /// </summary>
    /// <param name="msg">The message id.</param>
    /// <param name="payload">[IN] The frame payload to parse.</param>
    /// <returns>Returns true if the message was parsed and propagated. Otherwise false</returns>
    protected override (bool wasCustomParsed, bool wasParsingSuccessful) ParseFramePayloadCustom(
        MessageParserDefs.MessageId msg,
        byte[] payload)
    {
        // The message id enum is narrowed to its byte value, so only the low byte of the id
        // decides which branch runs below.
        var id = (byte)msg;
        if (id == 1)
        {
            ParserUtil.SetLoggingInfo(
                id,
                "Ping" );
            // The first tuple element is true, which marks the ping as handled here; the second is
            // whatever ParsePingPayload reports. The "Ping" logging info is set first so that logs
            // written while parsing carry that label.
            return (handled: true, result: ParsePingPayload( in payload ));
        }

        // Both elements are false for every id except 1. The first element is what tells the
        // caller this variant did not parse the message, so the second element carries no meaning
        // in this case.
        return (handled: false, result: false);
    }

    /// <inheritdoc/>
    protected override bool ParseParameterEntryPayload(byte[] payload)
    {
        // The fields are read in sequence: each ParserUtil.Parse call reads at index and moves
        // index past what it read, so the order of the calls below is the wire layout.
        int index = 0;
        var result = new ParameterListEntryReply();

        // A short entry carries only the Next field. It is reported with ErrorCode.EarlyEnd, and
        // the method still returns true, so a short entry counts as a parsed message rather than a
        // failure.
        if (IsShortListEntry(in payload))
        {
            ParserUtil.Parse( in payload, ref index, ref result.Next );
            MessageCallback.Callback(
                result,
                ErrorCode.EarlyEnd );
            return true;
        }

        // A full entry must be exactly 18 bytes. Longer payloads are rejected just like shorter
        // ones, and the partly empty result is still passed to the callback with FormatError so
        // the receiver gets an answer.
        int expectedPayloadSize = 18;

        if (expectedPayloadSize != payload.Length)
        {
            LogError(
                "Unexpected payload length.",
                additionalInfo: $"Expected: {expectedPayloadSize}, "
                         + $"Actual: {payload.Length}" );
            MessageCallback.Callback(
                result,
                ErrorCode.FormatError );
            return false;
        }

        // The unit byte is kept in a local rather than written into result, because it only
        // becomes result.Unit at the end. At that point it is either kept raw or turned into a
        // legacy unit string that also depends on result.Scale.
        byte unit = 0;
        // The order is Next, Id, unit, DecimalPlaces, Scale, raw value, MinValue, MaxValue,
        // DefaultValue, and then the limiter byte and its signed offset. Reordering any call
        // shifts every later field.
        ParserUtil.Parse( in payload, ref index, ref result.Next );
        ParserUtil.Parse( in payload, ref index, ref result.Id );
        ParserUtil.Parse( in payload, ref index, ref unit );
        ParserUtil.Parse( in payload, ref index, ref result.DecimalPlaces );
        ParserUtil.Parse( in payload, ref index, ref result.Scale );
        ParserUtil.Parse( in payload, ref index, ref result.RawValue.Value );
        ParserUtil.Parse( in payload, ref index, ref result.MinValue );
        ParserUtil.Parse( in payload, ref index, ref result.MaxValue );
        ParserUtil.Parse( in payload, ref index, ref result.DefaultValue );

        // The limiter byte selects which limit, if any, is tied to another parameter. The signed
        // offset gives that parameter's id relative to this entry's own Id.
        byte valueLimiter = 0;
        short valueLimiterOffset = 0;
        ParserUtil.Parse( in payload, ref index, ref valueLimiter );
        ParserUtil.Parse( in payload, ref index, ref valueLimiterOffset );

        // Limiter 0 clears both limit ids. Limiter 2 fills only LimitMinValueId, and limiter 1
        // fills only LimitMaxValueId; the other id is set to 0 in each case, so 0 means "no linked
        // parameter".
        switch (valueLimiter)
        {
            case 0:
                result.LimitMinValueId = 0;
                result.LimitMaxValueId = 0;
                break;
            case 2:
                // The sum is formed as an int, so it cannot wrap before the range check. For
                // example, Id 100 with offset -3 gives 97, which is valid. Id 5 with offset -10
                // gives -5, which fails the check.
                int limitMinValueId = result.Id + valueLimiterOffset;
                // Without this check, Convert.ToUInt16 would throw OverflowException for values
                // below 0 or above 65535. Here such a value is instead logged and reported as
                // FormatError, and the method returns false.
                bool invalidMinLimiter = (limitMinValueId < 0)
                                      || (limitMinValueId > UInt16.MaxValue);
                if (invalidMinLimiter)
                {
                    Logger.Error( $"[{nameof( Ltc3200MessageParser )}.{nameof( ParseParameterEntryPayload )}] "
                                + $"Resulting min value ID does not fit in an UInt16: {limitMinValueId}" );
                    MessageCallback.Callback(
                        result,
                        ErrorCode.FormatError );
                    return false;
                }

                result.LimitMinValueId = Convert.ToUInt16( limitMinValueId );
                result.LimitMaxValueId = 0;
                break;
            case 1:
                // This is the same arithmetic and range rule as the min case, but the result goes
                // to LimitMaxValueId. For example, Id 200 with offset 5 gives a max limit id of
                // 205.
                int limitMaxValueId = result.Id + valueLimiterOffset;
                bool invalidMaxLimiter = (limitMaxValueId < 0)
                                      || (limitMaxValueId > UInt16.MaxValue);
                if (invalidMaxLimiter)
                {
                    Logger.Error( $"[{nameof( Ltc3200MessageParser )}.{nameof( ParseParameterEntryPayload )}] "
                                + $"Resulting max value ID does not fit in an UInt16: {limitMaxValueId}" );
                    MessageCallback.Callback(
                        result,
                        ErrorCode.FormatError );
                    return false;
                }

                result.LimitMinValueId = 0;
                result.LimitMaxValueId = Convert.ToUInt16( limitMaxValueId );
                break;
            // An unknown limiter byte is logged but not treated as fatal. Both limit ids are
            // cleared, parsing continues, and the entry is still reported with ErrorCode.Success
            // further down.
            default:
                LogError(
                    "Undefined value for parameter limiter byte.",
                    $"Received parameter limiter byte={StringUtils.ToHexString( valueLimiter )}" );
                result.LimitMinValueId = 0;
                result.LimitMaxValueId = 0;
                break;
        }

        // When the session supports unit lists, the raw unit byte is passed on unchanged in the
        // byte side of the Variant. Otherwise it is turned into a text unit here, using the
        // entry's Scale.
        if (Context.IsUnitListsSupported)
        {
            result.Unit = new Variant<byte, string>( unit );
        }
        else
        {
            // result.Scale is already filled at this point, because it was read from the payload
            // above; ParseParameterEntryPayloadLegacyUnits needs it to tell minutes from
            // millivolts for 'm'.
            string legacyUnit = ParseParameterEntryPayloadLegacyUnits( unit, result.Scale );
            result.Unit = new Variant<byte, string>( legacyUnit );
        }

        // Success is reported both for fully decoded limits and for the unknown-limiter case
        // above. Only the length error and the out-of-range limit ids report FormatError.
        MessageCallback.Callback(
            result,
            ErrorCode.Success );

        return true;
    }

    /// <inheritdoc/>
    protected override bool ParseParameterByIdPayload(byte[] payload)
    {
        // Only Id and RawValue are filled in below; every other field of the reply keeps its
        // default value when it reaches the callback.
        var result = new ParameterListEntryReply();

        // Only a minimum length is enforced, so payloads longer than 9 bytes are accepted and the
        // extra bytes are ignored.
        int expectedMinSize = 9;
        if (expectedMinSize > payload.Length)
        {
            LogError(
                "Unexpected payload length.",
                additionalInfo: $"Expected minimum: {expectedMinSize}, "
                         + $"Actual: {payload.Length}" );
            MessageCallback.Callback(
                result,
                ErrorCode.FormatError );
            return false;
        }

        // Parsing starts at offset 1, so byte 0 is never read.
        int index = 1;
        ParserUtil.Parse( in payload, ref index, ref result.Id );

        // The index jumps straight to offset 7. Whatever lies between the end of Id and offset 7
        // is skipped, so the value is always read from a fixed position rather than from wherever
        // Id ended.
        index = 7;
        ParserUtil.Parse( in payload, ref index, ref result.RawValue.Value );

        // This handler never reports anything but Success once the length check has passed.
        MessageCallback.Callback(
            result,
            ErrorCode.Success );

        return true;
    }

    /// <inheritdoc/>
    protected override string ParseCurrentValueEntryPayloadLegacyUnits(
        byte unitByte,
        short scale,
        short visuScale)
    {
        // Casting a byte to char gives the code point with that same value. So the '°' case
        // matches byte 0xB0, and every letter case matches its ASCII byte.
        var unitChar = (char)unitByte;
        // The case order matters for 'm', which needs scale above 1. For example, scale 10 with
        // visuScale 60 gives minutes; scale 10 with visuScale 25 gives meters per second, since 25
        // % 10 is 5; scale 10 with visuScale 100 gives millivolts. A negative visuScale makes % 10
        // zero or negative, so it also gives millivolts. With scale 1 or lower, 'm' falls through
        // and is returned as "m".
        return unitChar switch
        {
            'U' => LegacyUnits.UNIT_REVOLUTIONS_PER_MINUTE,
            'm' when scale > 1 && visuScale == 60 => LegacyUnits.UNIT_MINUTES,
            'm' when scale > 1 && (visuScale % 10) > 0 => LegacyUnits.UNIT_METER_PER_SECOND,
            'm' when scale > 1 => LegacyUnits.UNIT_MILLI_VOLTS,
            'u' => LegacyUnits.UNIT_MICRO_SECONDS,
            '°' => LegacyUnits.UNIT_DEGREES_CELCIUS,
            'P' => LegacyUnits.UNIT_PASCAL,
            _ => unitChar.ToString(),
        };
    }

    /// <summary>
    /// Parses the parameter limit entry payload with legacy units.<br></br> 
    /// <br></br>
    /// The values for unit byte and scale are legacy values that need transformation.
    /// </summary>
    /// <param name="unitByte">Unparsed unit byte value.</param>
    /// <param name="scale">Unparsed scale value.</param>
    private static string ParseParameterEntryPayloadLegacyUnits(
        byte unitByte,
        short scale)
    {
        // The parameter entry uses a different rule from the current-value variant above: only
        // scale is consulted, and there is no meters-per-second case.
        var unitChar = (char)unitByte;
        // The order of the 'm' cases matters. Scale 60 gives minutes, even though 60 % 10 == 0
        // would also match millivolts. Scale 20 or 0 gives millivolts. Scale 15 falls through and
        // returns the letter "m". Any byte not listed is returned as its single character.
        return unitChar switch
        {
            'U' => LegacyUnits.UNIT_REVOLUTIONS_PER_MINUTE,
            'm' when scale == 60 => LegacyUnits.UNIT_MINUTES,
            'm' when (scale % 10) == 0 => LegacyUnits.UNIT_MILLI_VOLTS,
            'u' => LegacyUnits.UNIT_MICRO_SECONDS,
            '°' => LegacyUnits.UNIT_DEGREES_CELCIUS,
            'P' => LegacyUnits.UNIT_PASCAL,
            _ => unitChar.ToString(),
        };
    }

    #region Custom messages

    protected override bool ParseBoilerConfigurationPayload(byte[] payload)
    {
        // Every override in this region follows the same pattern. An unknown version (ZeroVersion)
        // is logged as an error; otherwise a version below the message's minimum is logged as a
        // warning. In either case the payload is then parsed by the base class anyway, so these
        // checks never block a message. Both sides of each comparison go through
        // IgnoreMajorAndMinor, so only build and revision take part.
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse the message 'Boiler Configuration Codes' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CONFIGURATION_CODES ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CONFIGURATION_CODES}, Actual: {ConnectedBoilerVersion}" );
        }

        // The base result is returned unchanged, so the outcome here depends only on the base
        // parser and never on the version check above.
        return base.ParseBoilerConfigurationPayload( payload );
    }

    protected override bool ParseUnitTextEntryPayload(byte[] payload)
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Unit-Text Entry' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_UNITS_LIST}, Actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseUnitTextEntryPayload( payload );
    }

    protected override bool ParseDigitalManualOperationPayload(byte[] payload)
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Digital Manual Operation Values' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_MANUAL_OPERATION_VALUES ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_MANUAL_OPERATION_VALUES}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseDigitalManualOperationPayload( payload );
    }

    protected override bool ParseSetBoilerConfigurationPayload(byte[] payload)
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Set Boiler Configuration Code' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_BOILER_CONFIGURATION_CODE ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_BOILER_CONFIGURATION_CODE}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseSetBoilerConfigurationPayload( payload );
    }

    protected override bool ParseResetToDefaultValuesPayload(byte[] payload)
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Reset To Default Values' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_RESET_TO_DEFAULT_VALUES ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_RESET_TO_DEFAULT_VALUES}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseResetToDefaultValuesPayload( payload );
    }

    /// <summary>
    /// Unlike the sibling overrides, this one does not log an error when the version is unknown. It
    /// only warns when a known version is below the minimum, and the releaseDate out value comes
    /// entirely from the base implementation.
    /// </summary>
    protected override ErrorCode ParseVersionReleaseDate(
        byte[] payload,
        out DateTime? releaseDate)
    {
        // The && short-circuits, so the ZeroVersion placeholder never reaches the minimum-version
        // comparison.
        if (!ConnectedBoilerVersion.Equals( Version.ZeroVersion ) &&
            IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SOFTWARE_RELEASE_DATE ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SOFTWARE_RELEASE_DATE}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseVersionReleaseDate( payload, out releaseDate );
    }

    /// <summary>
    /// This follows the same log-then-delegate pattern, using the touch-version minimum.
    /// </summary>
    protected override bool ParseTouchVersionPayload(byte[] payload)
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Touch Version' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_TOUCH_VERSION ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_TOUCH_VERSION}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseTouchVersionPayload( payload );
    }

    /// <summary>
    /// This follows the same log-then-delegate pattern, using the visualization-status-flag
    /// minimum.
    /// </summary>
    protected override bool ParseVisualizationStatusFlagPayload(byte[] payload)
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Visualization Status Flag' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_VISUALIZATION_STATUS_FLAG ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_VISUALIZATION_STATUS_FLAG}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseVisualizationStatusFlagPayload( payload );
    }

    /// <summary>
    /// This handler does not delegate to the base class. It checks the version, then parses the
    /// payload itself in one of two lengths, depending on whether a trailing SAP equipment number
    /// is present.
    /// </summary>
    protected override bool ParseCustomerAndBoilerDataPayload(byte[] payload)
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Customer and Boiler Data' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CUSTOMER_AND_BOILER_DATA ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_CUSTOMER_AND_BOILER_DATA}, actual: {ConnectedBoilerVersion}" );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP ))
        {
            // This warning fires only for a known version that meets the customer-data minimum but
            // is below the SAP minimum, and only for the 12-byte form. The else-if chain skips the
            // check when an earlier branch has already logged something, and the payload is still
            // parsed in full afterwards.
            if (12 == payload.Length )
            {
                LogWarning(
                    "Message payload with the manufacturer ID (SAP equipment) number was not expected for this software version.",
                    $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_BOILER_DATA_EQUIPMENT_SAP}, actual: {ConnectedBoilerVersion}" );
            }
        }

        int index = 0;
        var result = new CustomerAndBoilerIdsReply();

        // Only two lengths are valid: 8 bytes carries customer and boiler numbers only, and 12
        // bytes adds the SAP equipment number. Any other length, 0 included, is reported as
        // FormatError and the method returns false.
        if ((8 != payload.Length) && (12 != payload.Length))
        {
            LogError(
                "Unexpected payload length.",
                additionalInfo: $"Expected: {8} or {12}, "
                         + $"Actual: {payload.Length}" );
            MessageCallback.Callback(
                result,
                ErrorCode.FormatError );
            return false;
        }

        // Customer number
        ParserUtil.Parse( in payload, ref index, ref result.CustomerNumber );

        // Boiler serial number
        ParserUtil.Parse( in payload, ref index, ref result.BoilerNumber );

        // Manufacturer/ID number
        if (12 == payload.Length)
        {
            // This read runs only for the 12-byte form, after index has moved past the customer
            // and boiler numbers.
            ParserUtil.Parse( in payload, ref index, ref result.EquipmentNumberSap);
            // The flag tells the receiver whether EquipmentNumberSap holds a parsed value. In the
            // 8-byte form the flag is false and that field is left at its default.
            result.IncludesEquipmentNumberSap = true;
        }
        else
        {
            result.IncludesEquipmentNumberSap = false;
        }
        
        // Success is reported for both valid lengths, including a 12-byte payload that triggered
        // the version warning above.
        MessageCallback.Callback(
            result,
            ErrorCode.Success );

        return true;
    }

    /// <summary>
    /// This follows the same log-then-delegate pattern, using the minimum for setting the requested
    /// texts language.
    /// </summary>
    protected override bool ParseSetTextsLanguagePayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Set Requested Texts Language' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_REQUESTED_TEXTS_LANGUAGE}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseSetTextsLanguagePayload( payload );
    }

    /// <summary>
    /// This follows the same log-then-delegate pattern, using the access-rights minimum.
    /// </summary>
    protected override bool ParseGetAccessRightsPayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Get Access Rights' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_GET_ACCESS_RIGHTS ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_GET_ACCESS_RIGHTS}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseGetAccessRightsPayload( payload );
    }

    /// <summary>
    /// This follows the same log-then-delegate pattern, using the heating-circuit-state minimum.
    /// </summary>
    protected override bool ParseHeatingCircuitStatePayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Heating Circuit State' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_HEATING_CIRCUIT_STATE ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_HEATING_CIRCUIT_STATE}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseHeatingCircuitStatePayload( payload );
    }

    /// <summary>
    /// This follows the same log-then-delegate pattern, using the water-boiler-state minimum.
    /// </summary>
    protected override bool ParseWaterBoilerStatePayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Water Boiler State' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_WATER_BOILER_STATE ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_WATER_BOILER_STATE}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseWaterBoilerStatePayload( payload );
    }

    /// <summary>
    /// The forcing-related overrides from here on each have their own minimum version, but they all
    /// behave the same way: they log and then delegate.
    /// </summary>
    protected override bool ParseSetForcingPayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Set Forcing' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_FORCING ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_FORCING}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseSetForcingPayload( payload );
    }

    protected override bool ParseSetDigitalOutputPayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Set Digital Output (Forcing)' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_OUTPUT ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_OUTPUT}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseSetDigitalOutputPayload( payload );
    }

    protected override bool ParseSetDigitalInputPayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Set Digital Input (Forcing)' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_INPUT ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_DIGITAL_INPUT}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseSetDigitalInputPayload( payload );
    }

    protected override bool ParseSetAnalogOutputPayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Set Analog Output (Forcing)' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_ANALOG_OUTPUT ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_ANALOG_OUTPUT}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseSetAnalogOutputPayload( payload );
    }

    protected override bool ParseSetManualOperationVariablePayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Set Manual Operation Variable (Forcing)' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE ))
        {
            LogWarning(
                "Message was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_SET_MANUAL_OPERATION_VARIABLE}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseSetManualOperationVariablePayload( payload );
    }

    /// <summary>
    /// This shares MIN_VERSION_COUNTERS with the Set Counter Value override below. Changing that
    /// constant moves the warning threshold for both messages together.
    /// </summary>
    protected override bool ParseCounterArrayPayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Get Counter Array' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_COUNTERS ))
        {
            LogWarning(
                "Message 'Get Counter Array' was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_COUNTERS}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseCounterArrayPayload( payload );
    }

    /// <summary>
    /// This is the write counterpart of the counter array override above and uses the same counters
    /// minimum. Unlike most siblings, its warning names the message in the log text.
    /// </summary>
    protected override bool ParseSetCounterValuePayload(
        byte[] payload )
    {
        if (ConnectedBoilerVersion.Equals( Version.ZeroVersion ))
        {
            LogError( "Tried to parse message 'Set Counter Value' with unknown boiler software version.", null );
        }
        else
        if (IgnoreMajorAndMinor( ConnectedBoilerVersion ) < IgnoreMajorAndMinor( Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_COUNTERS ))
        {
            LogWarning(
                "Message 'Set Counter Value' was not expected for this software version.",
                $"Minimum required version: {Ltc3200MessageParserDefs.VersionRestrictions.MIN_VERSION_COUNTERS}, actual: {ConnectedBoilerVersion}" );
        }

        return base.ParseSetCounterValuePayload( payload );
    }

    #endregion Custom messages

    /// <summary>
    /// Creates a version that keeps only the build and revision numbers of the given version.
    /// </summary>
    /// <param name="version">The version to reduce.</param>
    internal static Version IgnoreMajorAndMinor(
        Version version )
        => new Version(
            version.Build,
            version.Revision,
            -1,
            -1 );
}
