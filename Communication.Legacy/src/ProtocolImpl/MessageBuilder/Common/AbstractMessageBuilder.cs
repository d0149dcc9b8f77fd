/*
 * Turns typed request objects into framed byte messages for a controller link, with each request
 * type getting its own Build overload. Every overload lays out its own payload bytes with
 * MessageBuilderUtil and hands them to BuildFullMessage. BuildFullMessage asks the subclass,
 * through IsCommandSupported, whether the command is allowed, then wraps the payload in a header,
 * appends a checksum and escapes control bytes. The only state is the shared Context (logger,
 * connected controller version, feature flags), which is read during building and never changed
 * here.
 */
using System;
using System.Collections.Generic;
using Common.Util;
using log4net;
using Version = Communication.Common.Data.Version;
using Communication.Legacy.State;
using Communication.Legacy.Util;

// ReSharper disable SimplifyLinqExpression
// ReSharper disable CanSimplifyDictionaryRemovingWithSingleCall
// ReSharper disable CanSimplifyDictionaryLookupWithTryAdd

namespace Communication.Legacy.ProtocolImpl.MessageBuilder.Common
{
    /// <summary>
    /// Base for message builders that differ only in which commands they accept and in overriding
    /// the virtual customer/boiler-id builder; the framing and payload layouts are shared here.
    /// </summary>
    internal abstract class AbstractMessageBuilder
    {
        /// <summary>
        /// Read live by subclasses and by the builders here: IsSapEquipmentNumberSupported decides
        /// a payload layout and ConnectedBoilerVersion appears in rejection messages.
        /// </summary>
        protected readonly Context Context;
        /// <summary>
        /// Taken from the context in the constructor, so builders log wherever the context's logger
        /// writes.
        /// </summary>
        protected readonly ILog Logger;

        /// <summary>
        /// Consulted by SafetyCheck before any frame is built, so a false answer makes every Build
        /// for that command throw InvalidOperationException.
        /// </summary>
        public abstract bool IsCommandSupported(MessageBuilderDefs.CommandId cmd);


        /// <summary>
        /// Expression-bodied, so each read returns the context's current value rather than a
        /// snapshot from construction.
        /// </summary>
        protected Version ConnectedBoilerVersion => Context.ConnectedBoilerVersion;


        /// <summary>
        /// A null context throws at once, which keeps Context and Logger usable for the lifetime of
        /// the builder.
        /// </summary>
        protected AbstractMessageBuilder(Context context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            Logger = context.Logger;
        }


        /// <summary>
        /// Payload-free command: the frame is header, length byte 1 (the command byte alone),
        /// command and checksum, six bytes before escaping.
        /// </summary>
        public IReadOnlyList<byte> Build(MessageBuilderDefs.CommandId command)
        {
            return BuildFullMessage(command);
        }

        /// <summary>
        /// The echo text goes through EncodeString, so its exact byte form is whatever that helper
        /// produces.
        /// </summary>
        public IReadOnlyList<byte> Build(Echo echo)
        {
            return BuildFullMessage(MessageBuilderDefs.CommandId.Echo, MessageBuilderUtil.EncodeString(echo.Text));
        }

        /// <summary>
        /// Single flag byte, 1 when next is true (the default) and 0 otherwise.
        /// </summary>
        public IReadOnlyList<byte> BuildNextEntryCommand(MessageBuilderDefs.CommandId command, bool next = true)
        {
            return BuildFullMessage(command, new List<byte>(1) { Convert.ToByte(next ? 1 : 0) });
        }

        /// <summary>
        /// The list starts empty with room for one byte; AppendBytes writes the id into it and
        /// returns the list as the payload.
        /// </summary>
        public IReadOnlyList<byte> Build(HeatingTimeListEntryByIdCall payload)
        {
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetHeatingTimeById,
                MessageBuilderUtil.AppendBytes(new List<byte>(1), payload.Id));
        }

        /// <summary>
        /// Only Item1 of each pair is written; the second half of each tuple is not sent. An empty
        /// list yields an empty payload, so the frame equals the payload-free form with length byte
        /// 1.
        /// </summary>
        public IReadOnlyList<byte> Build(CurrentValuesByIdCall payload)
        {
            var buffer = new List<byte>(payload.IdsAndTypes.Count * 2);
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var i = 0; i < payload.IdsAndTypes.Count; i++)
            {
                MessageBuilderUtil.AppendBytes(buffer, payload.IdsAndTypes[i].Item1);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetCurrentValuesById, buffer);
        }

        /// <summary>
        /// Ids are written back to back in list order; the capacity reserves two bytes per id but
        /// the written width follows the id type's AppendBytes overload.
        /// </summary>
        public IReadOnlyList<byte> Build(AnalogOutputValuesByIdCall payload)
        {
            var buffer = new List<byte>(payload.Ids.Count * 2);
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var i = 0; i < payload.Ids.Count; i++)
            {
                MessageBuilderUtil.AppendBytes(buffer, payload.Ids[i]);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetAnalogOutputsById, buffer);
        }

        /// <summary>
        /// Same layout as the analog variant: ids concatenated in list order with no count prefix,
        /// so the receiver gets the count only from the length byte.
        /// </summary>
        public IReadOnlyList<byte> Build(DigitalOutputValuesByIdCall payload)
        {
            var buffer = new List<byte>(payload.Ids.Count * 2);
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var i = 0; i < payload.Ids.Count; i++)
            {
                MessageBuilderUtil.AppendBytes(buffer, payload.Ids[i]);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetDigitalOutputsById, buffer);
        }

        /// <summary>
        /// Ids concatenated in order; an empty Ids list produces a frame with just the command
        /// byte.
        /// </summary>
        public IReadOnlyList<byte> Build(DigitalInputValuesByIdsCall payload)
        {
            var buffer = new List<byte>(payload.Ids.Count * 2);
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var i = 0; i < payload.Ids.Count; i++)
            {
                MessageBuilderUtil.AppendBytes(buffer, payload.Ids[i]);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetDigitalInputsById, buffer);
        }

        /// <summary>
        /// Ids concatenated in order, as in the other by-id reads.
        /// </summary>
        public IReadOnlyList<byte> Build(DigitalManualOperationVariableByIdsCall payload)
        {
            var buffer = new List<byte>(payload.Ids.Count * 2);
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var i = 0; i < payload.Ids.Count; i++)
            {
                MessageBuilderUtil.AppendBytes(buffer, payload.Ids[i]);
            }

            return BuildFullMessage(MessageBuilderDefs.CommandId.GetDigitalManualOperationVariablesById, buffer);
        }

        /// <summary>
        /// Payload is the parameter id followed by either the numeric value or, when StringValue is
        /// set, the encoded text; a non-null StringValue always wins over Value.
        /// </summary>
        public IReadOnlyList<byte> Build(SetParameterCall payload)
        {
            var buffer = new List<byte>(4);
            MessageBuilderUtil.AppendBytes(buffer, payload.ParamId);
            if (payload.RawValue.StringValue == null)
            {
                MessageBuilderUtil.AppendBytes(buffer, payload.RawValue.Value);
            }
            else
            {
                var encodedString = MessageBuilderUtil.EncodeString(payload.RawValue.StringValue);
                buffer.AddRange(encodedString);
            }
            // A long string can push the payload past 250 bytes, which BuildFullMessage rejects
            // with InvalidOperationException.
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetParameterValue, buffer);
        }

        public IReadOnlyList<byte> Build(ParameterByIdCall payload)
        {
            var buffer = new List<byte>(2);
            MessageBuilderUtil.AppendBytes(buffer, payload.ParamId);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetParameterValue, buffer);
        }

        /// <summary>
        /// All four phases are converted before anything is written, then laid out as hour, minute
        /// pairs in phase order 1 to 4 after the id.
        /// </summary>
        public IReadOnlyList<byte> Build(SetHeatingTimeCall payload)
        {
            var buffer = new List<byte>(12);
            MessageBuilderUtil.AppendBytes(buffer, payload.Id);
            MessageBuilderUtil.ConvertFromHeatingTime(payload.Phase1, out var h1, out var m1);
            MessageBuilderUtil.ConvertFromHeatingTime(payload.Phase2, out var h2, out var m2);
            MessageBuilderUtil.ConvertFromHeatingTime(payload.Phase3, out var h3, out var m3);
            MessageBuilderUtil.ConvertFromHeatingTime(payload.Phase4, out var h4, out var m4);
            MessageBuilderUtil.AppendBytes(buffer, h1);
            MessageBuilderUtil.AppendBytes(buffer, m1);
            MessageBuilderUtil.AppendBytes(buffer, h2);
            MessageBuilderUtil.AppendBytes(buffer, m2);
            MessageBuilderUtil.AppendBytes(buffer, h3);
            MessageBuilderUtil.AppendBytes(buffer, m3);
            MessageBuilderUtil.AppendBytes(buffer, h4);
            MessageBuilderUtil.AppendBytes(buffer, m4);
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetHeatingTime, buffer);
        }

        /// <summary>
        /// Four fields in fixed order: group, code, option set, option clear; their widths come
        /// from the field types' AppendBytes overloads.
        /// </summary>
        public IReadOnlyList<byte> Build(SetBoilerConfigurationCall payload)
        {
            var buffer = new List<byte>(13);
            MessageBuilderUtil.AppendBytes(buffer, payload.ConfigurationGroup);
            MessageBuilderUtil.AppendBytes(buffer, payload.ConfigurationCode);
            MessageBuilderUtil.AppendBytes(buffer, payload.OptionSet);
            MessageBuilderUtil.AppendBytes(buffer, payload.OptionClear);
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetBoilerConfiguration, buffer);
        }

        /// <summary>
        /// The method enum is narrowed to ushort, so its numeric value, not its name, is sent.
        /// </summary>
        public IReadOnlyList<byte> Build(SetDefaultValuesCall payload)
        {
            var buffer = new List<byte>(2);
            MessageBuilderUtil.AppendBytes(buffer, (ushort)payload.Method);
            return BuildFullMessage(MessageBuilderDefs.CommandId.ResetToDefaultValues, buffer);
        }

        /// <summary>
        /// Payload is major byte, minor byte, then build as ushort; Convert throws
        /// OverflowException if major or minor falls outside 0–255 or build outside 0–65535.
        /// </summary>
        public IReadOnlyList<byte> Build(VersionAndSystemTimeCall payload)
        {
            var version = payload.VisuVersion;
            var buffer = new List<byte>(4);
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte(version.Major));
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte(version.Minor));
            unchecked
            {
                var build = Convert.ToUInt16(version.Build);
                MessageBuilderUtil.AppendBytes(buffer, build);
            }
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetSystemTimeAndVersion, buffer);
        }

        /// <summary>
        /// Seven bytes: second, minute, hour, day, month, DayOfWeek (Sunday is 0), then the year
        /// modulo 2000.
        /// </summary>
        public IReadOnlyList<byte> Build(SetSystemTimeCall payload)
        {
            var buffer = new List<byte>(7);
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte(payload.SystemTime.Second));
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte(payload.SystemTime.Minute));
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte(payload.SystemTime.Hour));
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte(payload.SystemTime.Day));
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte(payload.SystemTime.Month));
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte((int)payload.SystemTime.DayOfWeek));
            // The remainder must be below 256 or Convert.ToByte throws OverflowException.
            MessageBuilderUtil.AppendBytes(buffer, Convert.ToByte(payload.SystemTime.Year % 2000));
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetSystemTime, buffer);
        }

        /// <summary>
        /// Virtual so a subclass can supply a different layout; here the payload is a fixed leading
        /// byte, customer number, boiler number and, when supported, the equipment number.
        /// </summary>
        public virtual IReadOnlyList<byte> Build(SetCustomerAndBoilerIdsCall payload)
        {
            // Capacity grows by four bytes when the equipment number will be included, matching
            // the branch below.
            var buffer = new List<byte>(1 + (Context.IsSapEquipmentNumberSupported ? 12 : 8));
            MessageBuilderUtil.AppendBytes(buffer, (byte)0x55);
            MessageBuilderUtil.AppendBytes(buffer, payload.CustomerNumber);
            MessageBuilderUtil.AppendBytes(buffer, payload.BoilerNumber);
            // When unsupported, the equipment number is dropped and only a warning is logged, so
            // the message still goes out, just shorter.
            if (Context.IsSapEquipmentNumberSupported) {
                MessageBuilderUtil.AppendBytes(buffer, payload.EquipmentNumberSap);
            }
            else {
                Logger.Warn("[AbstractMessageBuilder.Build] Ignoring manufacturer ID (SAP equipment number) for 'Set Customer and Boiler Info' message. SAP number is not supported by this endpoint.");
            }
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetCustomerAndBoilerIds, buffer);
        }

        /// <summary>
        /// The index is cast to a single byte, so only its low eight bits are sent.
        /// </summary>
        public IReadOnlyList<byte> Build(SetRequestedTextsLanguageCall payload)
        {
            var buffer = new List<byte>(1);
            MessageBuilderUtil.AppendBytes(buffer, (byte)payload.Index);
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetRequestedTextsLanguage, buffer);
        }

        /// <summary>
        /// The language enum is sent as one byte of its numeric value.
        /// </summary>
        public IReadOnlyList<byte> Build(SetControllerLanguageCall payload)
        {
            var buffer = new List<byte>(1);
            MessageBuilderUtil.AppendBytes(buffer, (byte)payload.Language);
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetControllerLanguage, buffer);
        }

        /// <summary>
        /// Payload is just the code; the access level comes back in the reply.
        /// </summary>
        public IReadOnlyList<byte> Build(GetAccessRightsCall payload)
        {
            var buffer = new List<byte>(2);
            MessageBuilderUtil.AppendBytes(buffer, payload.Code);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetAccessLevel, buffer);
        }

        /// <summary>
        /// Mode byte first; the counter id follows only in CounterArrayValue mode, so the raw
        /// value's offset shifts by the id's width depending on mode.
        /// </summary>
        public IReadOnlyList<byte> Build(SetInternalCounterCall payload)
        {
            var h1 = (byte)payload.Mode;
            var buffer = new List<byte>(5);
            MessageBuilderUtil.AppendBytes(buffer, h1); // Mode
            if (payload.Mode == SetCounterMode.CounterArrayValue)
            {
                MessageBuilderUtil.AppendBytes(buffer, payload.CounterId); // Counter ID
            }
            MessageBuilderUtil.AppendBytes(buffer, payload.RawValue); // value
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetInternalCounter, buffer);
        }

        /// <summary>
        /// The on/off enum is widened to a two-byte value rather than sent as a single byte.
        /// </summary>
        public IReadOnlyList<byte> Build(BoilerRemoteControlCall payload)
        {
            var buffer = new List<byte>(2);
            MessageBuilderUtil.AppendBytes(buffer, (ushort)payload.OnOff);
            return BuildFullMessage(MessageBuilderDefs.CommandId.BoilerRemoteControl, buffer);
        }

        /// <summary>
        /// The read and set variants below share one command id and differ in payload: circuit
        /// number alone, or circuit number followed by a state byte.
        /// </summary>
        public IReadOnlyList<byte> Build(HeatingCircuitStateCall payload)
        {
            var buffer = new List<byte>(1);
            MessageBuilderUtil.AppendBytes(buffer, payload.CircuitNr);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList, buffer);
        }

        /// <summary>
        /// Circuit number then state as one byte; the same command id as the read with a longer
        /// payload.
        /// </summary>
        public IReadOnlyList<byte> Build(SetHeatingCircuitStateCall payload)
        {
            var buffer = new List<byte>(2);
            MessageBuilderUtil.AppendBytes(buffer, payload.CircuitNr);
            MessageBuilderUtil.AppendBytes(buffer, (byte)payload.State);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsList, buffer);
        }

        /// <summary>
        /// Like the heating circuit pair, read and set for the water boiler share a command id and
        /// differ only by the trailing state byte.
        /// </summary>
        public IReadOnlyList<byte> Build(WaterBoilerStateCall payload)
        {
            var buffer = new List<byte>(1);
            MessageBuilderUtil.AppendBytes(buffer, payload.BoilerNr);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain, buffer);
        }

        public IReadOnlyList<byte> Build(SetWaterBoilerStateCall payload)
        {
            var buffer = new List<byte>(2);
            MessageBuilderUtil.AppendBytes(buffer, payload.BoilerNr);
            MessageBuilderUtil.AppendBytes(buffer, (byte)payload.State);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetBoilerConfigurationSpsListNextOrSameAgain, buffer);
        }

        /// <summary>
        /// Enabled picks one of two fixed text markers as the whole payload.
        /// </summary>
        public IReadOnlyList<byte> Build(SetForcingCall payload)
        {
            var buffer = new List<byte>();
            MessageBuilderUtil.AppendBytes(buffer, payload.Enabled ? "P4TEST-2604" : "P4TEST-STOP");
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetForcing, buffer);
        }

        /// <summary>
        /// Automatic mode takes precedence: 'A' is sent regardless of IsTurnedOn; otherwise ASCII
        /// '1' or '0'.
        /// </summary>
        public IReadOnlyList<byte> Build(SetDigitalOutputCall payload)
        {
            var buffer = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(buffer, payload.Id);
            var value = payload.Value.IsAutomaticMode ? (byte)'A' : (payload.Value.IsTurnedOn ? (byte)'1' : (byte)'0');
            MessageBuilderUtil.AppendBytes(buffer, value);
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetDigitalOutputValue, buffer);
        }

        /// <summary>
        /// Same encoding as the digital output: 'A' for automatic, else '1' or '0' in ASCII.
        /// </summary>
        public IReadOnlyList<byte> Build(SetDigitalInputCall payload)
        {
            var buffer = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(buffer, payload.Id);
            var value = payload.Value.IsAutomaticMode ? (byte)'A' : (payload.Value.IsTurnedOn ? (byte)'1' : (byte)'0');
            MessageBuilderUtil.AppendBytes(buffer, value);
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetDigitalInputValue, buffer);
        }

        /// <summary>
        /// Automatic mode is sent as 255, so that value shares the byte with manual percentages.
        /// </summary>
        public IReadOnlyList<byte> Build(SetAnalogOutputCall payload)
        {
            var buffer = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(buffer, payload.Id);
            var value = payload.IsAutomaticMode ? (byte)255 : payload.ManualOperationPercentage;
            MessageBuilderUtil.AppendBytes(buffer, value);
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetAnalogOutputValue, buffer);
        }

        /// <summary>
        /// Only on or off is encoded here; there is no automatic option for manual operation
        /// variables.
        /// </summary>
        public IReadOnlyList<byte> Build(SetManualOperationCall payload)
        {
            var buffer = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(buffer, payload.Id);
            var value = payload.Value.IsTurnedOn ? (byte)'1' : (byte)'0';
            MessageBuilderUtil.AppendBytes(buffer, value);
            return BuildFullMessage(MessageBuilderDefs.CommandId.SetDigitalManualOperationVariable, buffer);
        }

        /// <summary>
        /// The argument is unused; the payload is always the single byte 3 on this command.
        /// </summary>
        public IReadOnlyList<byte> Build(NotifyErrorDuplicatesCall _)
        {
            var buffer = new List<byte>(1);
            MessageBuilderUtil.AppendBytes(buffer, (byte)3);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetErrorsListEntryNextOrSameOrNotifyDuplicates, buffer);
        }

        /// <summary>
        /// The three ExternalCommand builders share one command id and are told apart by their
        /// first byte (1, 2 or 3) and what follows it.
        /// </summary>
        public IReadOnlyList<byte> Build(AcknowledgeErrorCall payload)
        {
            var buffer = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(buffer, (byte)1);
            MessageBuilderUtil.AppendBytes(buffer, payload.ErrorId);
            return BuildFullMessage(MessageBuilderDefs.CommandId.ExternalCommand, buffer);
        }

        public IReadOnlyList<byte> Build(TriggerMasterDisplayButtonCall payload)
        {
            var buffer = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(buffer, (byte)2);
            MessageBuilderUtil.AppendBytes(buffer, (ushort)payload.Function);
            return BuildFullMessage(MessageBuilderDefs.CommandId.ExternalCommand, buffer);
        }

        public IReadOnlyList<byte> Build(SetBoilerReleaseCall payload)
        {
            var buffer = new List<byte>(3);
            MessageBuilderUtil.AppendBytes(buffer, (byte)3);
            MessageBuilderUtil.AppendBytes(buffer, (ushort)payload.Code);
            return BuildFullMessage(MessageBuilderDefs.CommandId.ExternalCommand, buffer);
        }

        public IReadOnlyList<byte> Build(TouchVersionCall payload)
        {
            var buffer = new List<byte>(1);
            MessageBuilderUtil.AppendBytes(buffer, payload.TouchId);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetTouchVersion, buffer);
        }

        /// <summary>
        /// The argument is unused; the fixed byte 100 sits where SetInternalCounterCall puts its
        /// mode byte on the same command.
        /// </summary>
        public IReadOnlyList<byte> Build(GetCountersArrayCall _)
        {
            var buffer = new List<byte>(1);
            MessageBuilderUtil.AppendBytes(buffer, (byte)100);
            return BuildFullMessage(MessageBuilderDefs.CommandId.GetInternalCounter, buffer);
        }


        /// <summary>
        /// Frame before escaping is 0x02, 0xFD, 0x00, length, command, payload, checksum; the
        /// length byte counts the command byte plus the payload, e.g. a 3-byte payload gives length
        /// 4 and a 9-byte frame.
        /// </summary>
        protected IReadOnlyList<byte> BuildFullMessage(MessageBuilderDefs.CommandId command, IReadOnlyList<byte>? payload = null)
        {
            // Runs first so an unsupported command throws before any bytes are assembled or logged
            // as too long.
            SafetyCheck(command);

            // The 250-byte cap keeps payloadLen + 1 within one byte for the length field;
            // exceeding it is logged as fatal and throws.
            if (payload != null && payload.Count > 250)
            {
                Logger.Fatal($"Command payload is too long! Command: {StringUtils.ToHexString((byte)command)} ({command}); Payload length={payload.Count}");
                throw new InvalidOperationException("The payload length is more than allowed!");
            }

            var payloadLen = payload?.Count ?? 0;
            var rawFrame = new List<byte>(6 + payloadLen) {
                0x02,
                0xFD,
                0x00,
                Convert.ToByte(payloadLen + 1),
                (byte)command
            };
            if (payloadLen > 0)
            {
                rawFrame.AddRange(payload!);
            }

            // The checksum covers every byte from the first header byte through the payload and is
            // computed before escaping, so it is based on the unescaped bytes.
            var checksum = ChecksumUtil.CalculateCrc(rawFrame);
            rawFrame.Add(checksum);

            // Escaping runs last so the checksum byte is also escaped if it matches a control
            // value; the returned frame can therefore be longer than 6 + payload length.
            ReplaceControlCharacters(rawFrame);

            return rawFrame;
        }


        /// <summary>
        /// Each matching byte becomes Replacement1 with Replacement2 inserted right after it,
        /// growing the frame by one; e.g. a match at index 5 puts the pair at 5 and 6 and scanning
        /// resumes at 7.
        /// </summary>
        private static void ReplaceControlCharacters(IList<byte> rawFrame)
        {
            // Start replacement after the first 2 characters (which are 0x02 0xFD for the 0x0056 endpoint, but can be 0x03 0xFC for 0x0816 or 0x07xx so we can't hardcode)
            for (var i = 2; i < rawFrame.Count; i++)
            {
                // Lookup is by the byte value itself; bytes not in REPLACEMENTS stay as they are.
                if (ControlCharacters.REPLACEMENTS.TryGetValue(rawFrame[i], out var control))
                {
                    rawFrame[i] = control.Replacement1;

                    // When the match is the last byte there is nothing to insert before, so the
                    // second replacement byte is appended instead.
                    if (rawFrame.Count > i + 1)
                    {
                        rawFrame.Insert(i + 1, control.Replacement2);
                    }
                    else
                    {
                        rawFrame.Add(control.Replacement2);
                    }
                    // Skips the inserted byte so a replacement is never rescanned and escaped
                    // again.
                    i++;
                }
            }
        }

        /// <summary>
        /// Gatekeeper for every frame: delegates to the subclass's IsCommandSupported and returns
        /// silently when it answers true.
        /// </summary>
        private void SafetyCheck(MessageBuilderDefs.CommandId cmd)
        {
            if (IsCommandSupported(cmd))
            {
                return;
            }

            // The message names the command in hex and by name, plus the builder type and the
            // connected controller version, so the rejection can be traced to the builder that
            // refused it.
            var msg = $"Command {StringUtils.ToHexString((byte)cmd)} ({cmd}) is not supported by this message builder instance! Type: {GetType().Name}, Controller version: {Context.ConnectedBoilerVersion}";
            Logger.Error(msg);
            // The error is logged before throwing, so callers that catch the exception still leave
            // a trace in the log.
            throw new InvalidOperationException(msg);
        }
    }
}
