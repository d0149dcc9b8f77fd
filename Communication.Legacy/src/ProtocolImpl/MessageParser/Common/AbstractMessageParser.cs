using System;
using System.Collections.Generic;
using Common.Util;
using Communication.Legacy.Util;
using Communication.Legacy.State;
using Communication.Legacy.Resources;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using Communication.Common.Data;
using System.Text;
using System.Runtime.CompilerServices;
using System.Linq;
using log4net;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.ProtocolImpl.MessageParser.Common
{
    /// <summary>
    /// Parses messages to Messages.Reply (and submessages)
    /// </summary>
    internal abstract class AbstractMessageParser : IDisposable
    {
        protected readonly Context Context;

        protected readonly ILog Logger;

        #region Members

        /// <summary>
        /// Flag whether this instance has been <see cref="Dispose()"/>-d
        /// </summary>
        private bool _disposedValue = default;

        /// <summary>
        /// The message callback instance that is used to forward completed messages to.
        /// </summary>
        protected IParsedMessageCallback MessageCallback;

        /// <summary>
        /// the current frame state while receiving a message
        /// </summary>
        private ParserFrameState _state;

        /// <summary>
        /// current frame that is being received
        /// </summary>
        private MessageFrame _msg;

        /// <summary>
        /// Checksum for the current frame
        /// </summary>
        private byte _crc;

        /// <summary>
        /// Starting check sum value for legacy frames
        /// </summary>
        private const byte START_CRC = 0x01;

        protected readonly MessageParserUtil ParserUtil;

        /// <summary>
        /// Previously received byte
        /// </summary>
        private byte _previousByte;

        /// <summary>
        /// Flag whether the last received byte was a control character's first byte.
        /// (Control character = any special character that needs special replacement
        /// to be transmitted on the legacy protocol.)
        /// </summary>
        private bool _lastByteWasControlCharacter;

        /// <summary>
        /// Stores the received first byte of the control character so that the
        /// originally transmitted value can be resolved.
        /// (Control character = any special character that needs special replacement
        /// to be transmitted on the legacy protocol.)
        /// </summary>
        private byte _controlReplacement1;

        /// <summary>
        /// Flag to print a parsing start log only once until a new frame start is found.
        /// </summary>
        private bool _printedSearchForFirstByte;

        /// <summary>
        /// Current menu entry counter since last reset.
        /// </summary>
        private ushort _menuEntryCounter;

        /// <summary>
        /// Flag whether a counter array response message is expected or whether a counter
        /// set response message is expected.
        /// </summary>
        private bool _isCounterArrayResponseExpected;
        #endregion Members

        /// <summary>
        /// Allows implementing classes to parse the payload of a frame in a custom way.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="payload"></param>
        /// <returns>flag whether custom parsing handled the frame and ignore the basic parsing</returns>
        protected abstract (bool wasCustomParsed, bool wasParsingSuccessful) ParseFramePayloadCustom(MessageParserDefs.MessageId msg, byte[] payload);

        /// <summary>
        /// Sets an external hints for parameter IDs that should always be treated as free text string
        /// values even if the provided value is just encoded as a single byte.
        /// Can be used if the actual boiler type is known in advance.
        /// </summary>
        /// <param name="freeTextParameterIds"></param>
        public abstract void SetFreeTextStringParameterIdsHint(IReadOnlyList<ushort> freeTextParameterIds);

        protected abstract bool ParseParameterEntryPayload(byte[] payload);

        protected abstract bool ParseParameterByIdPayload(byte[] payload);

        protected abstract string ParseCurrentValueEntryPayloadLegacyUnits(byte unitByte, short scale, short visuScale);

        protected abstract bool ParseCustomerAndBoilerDataPayload(byte[] payload);

        /// <summary>
        /// Version of the connected boiler
        /// </summary>
        protected Version ConnectedBoilerVersion => Context.ConnectedBoilerVersion;

        /// <summary>
        /// List for raw frame bytes for better error logging diagnostics.
        /// </summary>
        private readonly List<byte> _logFrameBytesBuffer = new List<byte>();

        #region Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractMessageParser"/> class.
        /// </summary>
        /// <param name="context">Context information of current connection situation</param>
        /// <param name="callback">Callback class to notify about successful message parsing</param>
        protected AbstractMessageParser(Context context, IParsedMessageCallback callback)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            Logger = Context.Logger;
            ParserUtil = new MessageParserUtil(Context.Logger);
            MessageCallback = callback ?? throw new ArgumentNullException(nameof(callback),
                "Parsed messages cannot be processed without a callback");
        }

        /// <summary>
        /// Parses the given byte
        /// </summary>
        /// <param name="newByte">the byte value</param>
        public void ParseFrame(byte newByte)
        {
            _logFrameBytesBuffer.Add(newByte);
            // Check whole start word instead of byte by byte 
            // to avoid error statements while MelmevioLocalMock is still replying to an older request
            // that was answered too late.
            if (_previousByte == ControlCharacters.FIRST_BYTE_START_WORD && newByte == ControlCharacters.SECOND_BYTE_START_WORD)
            {
                _state = ParserFrameState.Mode;
                _previousByte = newByte;
                _lastByteWasControlCharacter = false;
                // First start word byte does not require special replacement, no need to call ReplaceByteIfNecessary()
                return;
            }
            _previousByte = newByte;

            // replace two-word symbols by their effective value
            if(ReplaceByteIfNecessary(ref newByte))
            {
                return;
            }

            switch (_state)
            {
                case ParserFrameState.StartWordByte1:
                    if (ControlCharacters.FIRST_BYTE_START_WORD != newByte)
                    {
                        if (!_printedSearchForFirstByte)
                        {
                            LogFrameError($"Invalid start word byte. Waiting to receive new start word.");
                            _printedSearchForFirstByte = true;
                            // Clear frame log buffer until a new start word occurs.
                            _logFrameBytesBuffer.Clear();
                        }
                    }
                    break;
                case ParserFrameState.StartWordByte2:
                    LogFrameError("Reached state which should not happen.");
                    ResetParserFrameState();
                    break;
                case ParserFrameState.Mode:
                    if (MessageParserDefs.REPLY_MODE != newByte)
                    {
                        LogFrameError("Mode did not match the expected value.");
                        ResetParserFrameState();
                        break;
                    }
                    _msg = new MessageFrame()
                    {
                        Payload = new List<byte>(),
                    };
                    _crc = ChecksumUtil.UpdateCrc(START_CRC, newByte);
                    _state = ParserFrameState.PayloadLength;
                    break;
                case ParserFrameState.PayloadLength:
                    if (newByte > 251 || newByte < 1)
                    {
                        LogFrameError("Frame payload length exceeded allowed length.");
                        ResetParserFrameState();
                        break;
                    }
                    _msg.PayloadLength = (byte)(newByte - 1);
                    _crc = ChecksumUtil.UpdateCrc(_crc, newByte);
                    _state = ParserFrameState.Message;
                    break;
                case ParserFrameState.Message:
                    _msg.MessageId = (MessageParserDefs.MessageId)newByte;
                    _crc = ChecksumUtil.UpdateCrc(_crc, newByte);
                    //skip the Data state if no Data is to be sent
                    _state = (_msg.PayloadLength == 0) ? ParserFrameState.CRC : ParserFrameState.Data;
                    break;
                case ParserFrameState.Data:
                    _msg.Payload.Add(newByte);
                    _crc = ChecksumUtil.UpdateCrc(_crc, newByte);
                    if (_msg.Payload.Count == _msg.PayloadLength)
                    {
                        _state = ParserFrameState.CRC;
                    }
                    break;
                case ParserFrameState.CRC:
                    _msg.Crc = newByte;
                    if (_msg.Crc == _crc)
                    {
                        try
                        {
                            if (!ParseFramePayload(_msg.MessageId, _msg.Payload))
                            {
                                LogFrameError("Failed to parse payload of message " + StringUtils.ToHexString((byte)_msg.MessageId));
                            }
                        }
                        catch (System.NotSupportedException ex)
                        {
                            LogFrameError(ex.Message);
                        }
                        catch (Exception ex)
                        {
                            LogFrameError(ex.Message);
                        }
                    }
                    else
                    {
                        LogFrameError("Invalid checksum");
                    }
                    ResetParserFrameState();
                    break;
                default:
                    Logger.Fatal("Unknown legacy message parser state");
                    ResetParserFrameState();
                    break;
            }
        }

        /// <summary>
        /// Resets <see cref="_menuEntryCounter"/> for internal list entries IDs.
        /// Call before every menu list query.
        /// </summary>
        public void ResetMenuListEntryCounter()
        {
            _menuEntryCounter = 0;
        }

        /// <summary>
        /// Changes flag whether counter array responses are expected or set responses
        /// from the internal counter change commands.
        /// </summary>
        /// <param name="isExpected"></param>
        public void SetIsCounterArrayResponseExpected(bool isExpected)
        {
            _isCounterArrayResponseExpected = isExpected;
        }
        #endregion Methods

        /// <summary>
        /// Resets frame parsing related members to continue listening on the next
        /// start word received.
        /// </summary>
        private void ResetParserFrameState()
        {
            _previousByte = 0;
            _controlReplacement1 = 0x0;
            _crc = 0;
            _state = ParserFrameState.StartWordByte1;
            _printedSearchForFirstByte = false;
            _lastByteWasControlCharacter = false;
            _logFrameBytesBuffer.Clear();
        }

        /// <summary>
        /// Logs details about received bytes and encountered message parsing problem.
        /// </summary>
        /// <param name="msg"></param>
        private void LogFrameError(string msg)
        {
            if (_logFrameBytesBuffer.Count > 0)
            {
                var sb = new StringBuilder(_logFrameBytesBuffer.Count * 5);
                foreach (var item in _logFrameBytesBuffer)
                {
                    sb.Append($"{StringUtils.ToHexString(item)} ");
                }
                Logger.Error($"Failed to parse frame: {msg} (see bytes in the next line)\r\nReceived bytes: {sb}");
            }
            else
            {
                Logger.Error($"Failed to parse frame: {msg}");
            }
        }

        /// <summary>
        /// Takes control bytes into account when parsing the received frame bytes.
        /// Allows for replacing two-word symbols (forbidden bytes) with their actual value.
        /// </summary>
        /// <param name="incomingByte"></param>
        /// <returns>flag whether the incoming byte was part of a two-byte sequence (⇒ return) or not (⇒ continue)</returns>
        private bool ReplaceByteIfNecessary(ref byte incomingByte)
        {
            var b = incomingByte;
            if (!_lastByteWasControlCharacter)
            {
                if (ControlCharacters.REVERSE_FIRST_BYTES.Contains(b))
                {
                    // save current value to compare for the second byte
                    _lastByteWasControlCharacter = true;
                    _controlReplacement1 = b;
                    return true;
                }
            }
            else
            {
                bool wasFound = false;
                for (int i = 0; i < ControlCharacters.ALL.Count; i++)
                {
                    var controlChar = ControlCharacters.ALL[i];
                    if (controlChar.Replacement1 == _controlReplacement1 && controlChar.Replacement2 == b)
                    {
                        incomingByte = controlChar.Value;
                        wasFound = true;
                    }
                }

                if (!wasFound)
                {
                    Logger.Error($"Did not replace byte although it should happen!");
                    _state = ParserFrameState.StartWordByte1;
                    _previousByte = 0;
#if DEBUG
                    throw new InvalidOperationException(Strings.DefaultExceptionMsg);
#endif
                }

                _lastByteWasControlCharacter = false;
            }
            return false;
        }

        /// <summary>
        /// Determine message type and payload
        /// </summary>
        /// <param name="msg">the message</param>
        /// <param name="dataList">the raw data payload</param>
        /// <returns>true if no failure occured</returns>
        private bool ParseFramePayload(MessageParserDefs.MessageId msg, List<byte> dataList)
        {
            // Set logging parameters once in the beginning - so that they don't change while processing the message.
            // I.e. another thread setting them to another value in the meantime.
            ParserUtil.SetLoggingInfo(msg);

            // This prevents 'boxing' ToArray to IEnumerable<>, should reduce unnecessary memory allocation for every property
            var payload = dataList.ToArray();

            (bool wasCustomParsed, bool wasParsingSuccessful) = ParseFramePayloadCustom(msg, payload);
            if (wasCustomParsed)
            {
                return wasParsingSuccessful;
            }

            return msg switch
            {
                MessageParserDefs.MessageId.Ping => ParsePingPayload(in payload),
                MessageParserDefs.MessageId.Echo => ParseEchoPayload(in payload),
                MessageParserDefs.MessageId.MenuListEntry => ParseMenuEntryPayload(payload),
                MessageParserDefs.MessageId.ParameterListEntry => ParseParameterEntryPayload(payload),
                MessageParserDefs.MessageId.CurrentValuesListEntry => ParseCurrentValueEntryPayload(payload),
                MessageParserDefs.MessageId.HeatingTimesListEntry => ParseHeatingTimeEntryPayload(payload),
                MessageParserDefs.MessageId.HeatingTimesViaId => ParseHeatingTimeEntryPayload(payload),
                MessageParserDefs.MessageId.InfoTextsListEntry => ParseInfoTextEntryPayload(payload),
                MessageParserDefs.MessageId.ErrorListEntry => ParseErrorEntryPayload(payload),
                MessageParserDefs.MessageId.ErrorNew => ParseErrorEntryPayload(payload),
                MessageParserDefs.MessageId.BoilerConfiguration => ParseBoilerConfigurationPayload(payload),
                MessageParserDefs.MessageId.StringParameterTextsListEntry => ParseParameterTextEntryPayload(payload),
                MessageParserDefs.MessageId.UnitTextsListEntry => ParseUnitTextEntryPayload(payload),
                MessageParserDefs.MessageId.CurrentValuesById => ParseCurrentValueByIdPayload(payload),
                MessageParserDefs.MessageId.AnalogOutputsById => ParseAnalogOutputPayload(payload),
                MessageParserDefs.MessageId.DigitalOutputsById => ParseDigitalOutputPayload(payload),
                MessageParserDefs.MessageId.DigitalInputsById => ParseDigitalInputPayload(payload),
                MessageParserDefs.MessageId.DigitalManualOperationVariablesById => ParseDigitalManualOperationPayload(payload),
                MessageParserDefs.MessageId.ParameterValue => ParseParameterByIdPayload(payload),
                MessageParserDefs.MessageId.ParameterValueHasChanged => ParseParameterChangedPayload(payload),
                MessageParserDefs.MessageId.HeatingTimeChanged => ParseHeatingTimeChangedPayload(payload),
                MessageParserDefs.MessageId.SetBoilerConfiguration => ParseSetBoilerConfigurationPayload(payload),
                MessageParserDefs.MessageId.Reset => ParseResetToDefaultValuesPayload(payload),
                MessageParserDefs.MessageId.BoilerAndSystemCondition => ParseBoilerAndSystemStatusPayload(payload),
                MessageParserDefs.MessageId.SystemTimeAndVersion => ParseVersionAndSystemTimePayload(payload),
                MessageParserDefs.MessageId.TouchVersion => ParseTouchVersionPayload(payload),
                MessageParserDefs.MessageId.VisualizationStatusFlags => ParseVisualizationStatusFlagPayload(payload),
                MessageParserDefs.MessageId.CustomerAndBoilerData => ParseCustomerAndBoilerDataPayload(payload),
                MessageParserDefs.MessageId.RequestedTextsLanguage => ParseSetTextsLanguagePayload(payload),
                MessageParserDefs.MessageId.ControllerLanguage => ParseSetControllerLanguagePayload(payload),
                MessageParserDefs.MessageId.AccessLevel => ParseGetAccessRightsPayload(payload),
                MessageParserDefs.MessageId.BoilerRemoteControl => ParseTurnBoilerOnOffPayload(payload),
                MessageParserDefs.MessageId.HeatingCircuitState => ParseHeatingCircuitStatePayload(payload),
                MessageParserDefs.MessageId.WaterBoilerState => ParseWaterBoilerStatePayload(payload),
                MessageParserDefs.MessageId.SetForcing => ParseSetForcingPayload(payload),
                MessageParserDefs.MessageId.SetDigitalOutputValue => ParseSetDigitalOutputPayload(payload),
                MessageParserDefs.MessageId.SetDigitalInputValue => ParseSetDigitalInputPayload(payload),
                MessageParserDefs.MessageId.SetAnalogOutputValue => ParseSetAnalogOutputPayload(payload),
                MessageParserDefs.MessageId.SetDigitalManualOperationVariable => ParseSetManualOperationVariablePayload(payload),
                MessageParserDefs.MessageId.ExternalCommand => ParseExternalDisplayFunctionsPayload(payload),
                MessageParserDefs.MessageId.GetCounterArray when _isCounterArrayResponseExpected => ParseCounterArrayPayload(payload),
                MessageParserDefs.MessageId.GetCounterArray when !_isCounterArrayResponseExpected => ParseSetCounterValuePayload(payload),
                _ => throw new NotSupportedException($"Received unknown message ID {StringUtils.ToHexString((byte)msg)}.")
            };
        }

        public void Dispose()
        {
            if (_disposedValue)
            {
                return;
            }

            MessageCallback = null;
            ResetParserFrameState();

            _disposedValue = true;
        }

        /// <summary>
        /// Returns true if the payload length equals 1. Parsing a short list entry is simpler, and faster, than a 'regular' list entry.
        /// </summary>
        /// <param name="payload">The received message's payload.</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected bool IsShortListEntry(in byte[] payload)
        {
            var isShortListEntry = payload.Length == 1;
            if (isShortListEntry && payload.Length != 0 && payload[0] == (byte)NextEntry.Yes)
            {
                LogWarning("Received empty list entry (only one byte) with 'Next' set to true.");
            }
            return isShortListEntry;
        }

        protected bool ParsePingPayload(in byte[] payload)
        {
            if (payload.Length != MessageSpecs.PAYLOAD_LENGTH_PING)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_PING}, Actual: {payload.Length}");
                MessageCallback.Callback(new PingReply(), ErrorCode.FormatError);
                return false;
            }
            MessageCallback.Callback(new PingReply(), ErrorCode.Success);
            return true;
        }

        private bool ParseEchoPayload(in byte[] payload)
        {
            var result = new Echo(); ;
            var index = 0;

            ParserUtil.Parse(in payload, ref index, ref result.Text);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseMenuEntryPayload(byte[] payload)
        {
            int index = 0;

            var subFrameEntry = new MenuListEntryReply();
            if (IsShortListEntry(in payload))
            {
                ParserUtil.Parse(payload, ref index, ref subFrameEntry.Next);
                MessageCallback.Callback(subFrameEntry, ErrorCode.EarlyEnd);
                return true;
            }
            
            // Minimum payload length if five text strings are empty.
            if (MessageSpecs.PAYLOAD_LENGTH_MENU_ENTRY_NON_TEXTS > payload.Length)
            {
                LogError($"Unexpected payload length", $"Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_MENU_ENTRY_NON_TEXTS}, Actual: {payload.Length}");
                MessageCallback.Callback(subFrameEntry, ErrorCode.FormatError);
                return false;
            }

            subFrameEntry.ListIndex = ++_menuEntryCounter;
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.Next);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.DisplayType);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.ImageId);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.CurrentLevel);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.NextLevel);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.ConfigurationGroup);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.ConfigurationCode);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.OptionSet);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.OptionAnd);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.OptionClear);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.Permission);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.ParamId);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.InfoId);
            ParserUtil.Parse(payload, ref index, ref subFrameEntry.Caption);
            subFrameEntry.Caption = subFrameEntry.Caption.TrimEnd(':');

            MessageCallback.Callback(subFrameEntry, ErrorCode.Success);
            return true;
        }

        private bool ParseCurrentValueEntryPayload(byte[] payload)
        {
            int index = 0;
            
            var result = new CurrentValuesListEntryReply();
            if (IsShortListEntry(in payload))
            {
                ParserUtil.Parse(payload, ref index, ref result.Next);
                // It's no error if this is the only frame in the communication to check for another element
                MessageCallback.Callback(result, ErrorCode.EarlyEnd);
                return true;
            }
            if (MessageSpecs.PAYLOAD_LENGTH_CURRENT_VALUES_ENTRY > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_CURRENT_VALUES_ENTRY}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            byte unitByte = 0;

            ParserUtil.Parse(payload, ref index, ref result.Next);
            ParserUtil.Parse(payload, ref index, ref result.Scale);
            ParserUtil.Parse(payload, ref index, ref result.VisuScale);
            ParserUtil.Parse(payload, ref index, ref result.DecimalPlaces);
            ParserUtil.Parse(payload, ref index, ref unitByte);
            ParserUtil.Parse(payload, ref index, ref result.Id);
            if (Context.IsUnitListsSupported)
            {
                result.Unit = new Variant<byte, string>(unitByte);
            }
            else
            {
                // Required because if unitTextsLists (TableMdn=6) are used,
                // we won't need to determine the unit strings from the battery bits.
                var unit = ParseCurrentValueEntryPayloadLegacyUnits(unitByte, result.Scale, result.VisuScale);
                result.Unit = new Variant<byte, string>(unit);
            }

            if (result.Scale > 1 && result.DecimalPlaces == 0)
            {
                result.DecimalPlaces = 1;
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseHeatingTimeEntryPayload(byte[] payload)
        {
            var errorCode = ParseHeatingTimeEntryPayload(payload, out var result);
            MessageCallback.Callback(result, errorCode);
            return true;
        }

        private ErrorCode ParseHeatingTimeEntryPayload(byte[] payload, out HeatingTimeListEntryReply result)
        {
            int index = 0;

            result = new HeatingTimeListEntryReply();
            if (IsShortListEntry(in payload))
            {
                ParserUtil.Parse(payload, ref index, ref result.Next);
                return ErrorCode.EarlyEnd;
            }
            if (MessageSpecs.PAYLOAD_LENGTH_HEATING_TIMES != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_HEATING_TIMES}, Actual: {payload.Length}");
                return ErrorCode.FormatError;
            }

            byte helper = 0, helper2 = 0;

            ParserUtil.Parse(payload, ref index, ref result.Next);
            ParserUtil.Parse(payload, ref index, ref result.Id);
            // Phase 1
            ParserUtil.Parse(payload, ref index, ref helper);
            ParserUtil.Parse(payload, ref index, ref helper2);
            result.Phase1 = MessageParserUtil.ConvertHeatingTime(helper, helper2);
            // Phase 2
            ParserUtil.Parse(payload, ref index, ref helper);
            ParserUtil.Parse(payload, ref index, ref helper2);
            result.Phase2 = MessageParserUtil.ConvertHeatingTime(helper, helper2);
            // Phase 3
            ParserUtil.Parse(payload, ref index, ref helper);
            ParserUtil.Parse(payload, ref index, ref helper2);
            result.Phase3 = MessageParserUtil.ConvertHeatingTime(helper, helper2);
            // Phase 4
            ParserUtil.Parse(payload, ref index, ref helper);
            ParserUtil.Parse(payload, ref index, ref helper2);
            result.Phase4 = MessageParserUtil.ConvertHeatingTime(helper, helper2);

            return ErrorCode.Success;
        }

        private bool ParseInfoTextEntryPayload(byte[] payload)
        {
            int index = 0;

            var result = new InfoTextListEntryReply();
            if (IsShortListEntry(in payload))
            {
                ParserUtil.Parse(payload, ref index, ref result.Next);
                MessageCallback.Callback(result, ErrorCode.EarlyEnd);
                return true;
            }
            if (MessageSpecs.PAYLOAD_LENGTH_INFO_TEXT_NON_TEXT_COMPONENTS > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_INFO_TEXT_NON_TEXT_COMPONENTS}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.Next);
            ParserUtil.Parse(payload, ref index, ref result.Id);
            ParserUtil.Parse(payload, ref index, ref result.Text);
            if (!string.IsNullOrWhiteSpace(result.Text) && result.Id != 54)
            {
                result.Text = result.Text.Replace("\n", "\r", StringComparison.Ordinal);
                result.Text = result.Text.Replace("\0", "\r", StringComparison.Ordinal);
                result.Text = result.Text.Replace("\x08", "\r", StringComparison.Ordinal);
            }
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseErrorEntryPayload(byte[] payload)
        {
            int index = 0;

            ErrorListEntryReply result = new ErrorListEntryReply();
            if (IsShortListEntry(in payload))
            {
                ParserUtil.Parse(payload, ref index, ref result.Next);
                MessageCallback.Callback(result, ErrorCode.EarlyEnd);
                return true;
            }
            if (MessageSpecs.PAYLOAD_LENGTH_ERROR_ENTRY_NON_TEXT_COMPONENTS > payload.Length)
            {
                LogError($"Unexpected payload length.", $" Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_ERROR_ENTRY_NON_TEXT_COMPONENTS}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.Next);
            ParserUtil.Parse(payload, ref index, ref result.ErrorNr);
            ParserUtil.Parse(payload, ref index, ref result.AreaTypeFlags);
            ParserUtil.Parse(payload, ref index, ref result.Status);
            byte sec = 0, min = 0, hour = 0, day = 0, month = 0, year = 0;
            ParserUtil.Parse(payload, ref index, ref sec);
            ParserUtil.Parse(payload, ref index, ref min);
            ParserUtil.Parse(payload, ref index, ref hour);
            ParserUtil.Parse(payload, ref index, ref day);
            ParserUtil.Parse(payload, ref index, ref month);
            ParserUtil.Parse(payload, ref index, ref year);
            if (TryCreateTimestamp(year, month, day, hour, min, sec, out var timestamp))
            {
                result.ErrorTimeStamp = timestamp;
            }
            else
            {
                Logger.Warn($"Received invalid timestamp for error log entry. Year: {year}, Month: {month}, Day: {day}, Hour: {hour}, Minute: {min}, Second: {sec}");

                // try resolving the minimum tasks,
                // so that errors can be corrected
                if (month < 1)
                {
                    month = 1;
                }
                else if (month > 12)
                {
                    month = 12;
                }

                if (day < 1)
                {
                    day = 1;
                }
                else if (day > DateTime.DaysInMonth(year + 2000, month))
                {
                    day = Convert.ToByte(DateTime.DaysInMonth(year + 2000, month));
                }

                if (hour < 1)
                {
                    hour = 1;
                }
                else if (hour > 23)
                {
                    hour = 23;
                }

                if (sec > 59)
                {
                    sec = 59;
                }

                result.ErrorTimeStamp = TryCreateTimestamp(year, month, day, hour, min, sec, out timestamp)
                    ? timestamp
                    : new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local);
            }
            ParserUtil.Parse(payload, ref index, ref result.ErrorText);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private static bool TryCreateTimestamp(byte year, byte month, byte day, byte hour, byte minute, byte second, out DateTime result)
        {
            try
            {
                result = new DateTime(
                    year: year + 2000, // '00' ⇒ '2000' | '22' ⇒ '2022'
                    month: month,
                    day: day,
                    hour: hour, // 00 to 23
                    minute: minute,
                    second: second,
                    kind: DateTimeKind.Local); // Should be local, by default, otherwise the frame would not parse correctly.
                return true;
            }
            catch (ArgumentOutOfRangeException) { }

            result = default;
            return false;
        }

        protected virtual bool ParseBoilerConfigurationPayload(byte[] payload)
        {
            int index = 0;
            var result = new BoilerConfigurationReply();
            if (payload.Length % MessageSpecs.PAYLOAD_LENGTH_BOILER_CONFIGURATION_ENTRY != 0)
            {
                LogError($"Unexpected payload length.", $"Expected: multiple of {MessageSpecs.PAYLOAD_LENGTH_BOILER_CONFIGURATION_ENTRY}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            result.BoilerConfigurationCodes = new List<BoilerConfigurationEntry>(payload.Length
                / MessageSpecs.PAYLOAD_LENGTH_BOILER_CONFIGURATION_ENTRY);
            byte group = 0;

            while (index < payload.Length)
            {
                var entry = new BoilerConfigurationEntry()
                {
                    Group = group,
                };
                ParserUtil.Parse(payload, ref index, ref entry.Code);
                ParserUtil.Parse(payload, ref index, ref entry.Options);
                result.BoilerConfigurationCodes.Add(entry);
                group++;
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseSetBoilerConfigurationPayload(byte[] payload)
        {
            int index = 0;

            var result = new SetBoilerConfigurationReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SET_BOILER_CONFIGURATION != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_SET_BOILER_CONFIGURATION}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            var code = new BoilerConfigurationEntry();
            ParserUtil.Parse(payload, ref index, ref code.Group);
            ParserUtil.Parse(payload, ref index, ref code.Code);
            ParserUtil.Parse(payload, ref index, ref code.Options);
            result.BoilerConfigurationCode = code;

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseParameterTextEntryPayload(byte[] payload)
        {
            int index = 0;

            var result = new StringParameterTextsListEntryReply();
            if (IsShortListEntry(in payload))
            {
                ParserUtil.Parse(payload, ref index, ref result.Next);
                MessageCallback.Callback(result, ErrorCode.EarlyEnd);
                return true;
            }

            // Minimum: Next (1 byte), List ID (2 bytes), Value ID (2 bytes)
            if (MessageSpecs.PAYLOAD_LENGTH_LIST_MIN_WITHOUT_TEXT > payload.Length)
            {
                LogError($"Unexpected payload length", $"Expected: multiple of {MessageSpecs.PAYLOAD_LENGTH_LIST_MIN_WITHOUT_TEXT}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.Next);
            ParserUtil.Parse(payload, ref index, ref result.ListId);
            ParserUtil.Parse(payload, ref index, ref result.ValueId);
            ParserUtil.Parse(payload, ref index, ref result.Text);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseUnitTextEntryPayload(byte[] payload)
        {
            int index = 0;
            var result = new UnitTextsListEntryReply();
            if (IsShortListEntry(in payload))
            {
                ParserUtil.Parse(payload, ref index, ref result.Next);
                MessageCallback.Callback(result, ErrorCode.EarlyEnd);
                return true;
            }

            // Minimum: Next (1 byte), Unit ID (1 byte)
            if (MessageSpecs.PAYLOAD_LENGTH_UNIT_TEXT_MIN_WITHOUT_TEXT > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: multiple of {MessageSpecs.PAYLOAD_LENGTH_UNIT_TEXT_MIN_WITHOUT_TEXT}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.Next);
            ParserUtil.Parse(payload, ref index, ref result.Id);
            ParserUtil.Parse(payload, ref index, ref result.Text);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseCurrentValueByIdPayload(byte[] payload)
        {
            int index = 0;
            var result = new CurrentValuesReply();
            if (payload.Length % MessageSpecs.PAYLOAD_LENGTH_CURRENT_VALUE >= 1)
            {
                LogError($"Unexpected payload length.", $"Expected: multiple of {MessageSpecs.PAYLOAD_LENGTH_CURRENT_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            result.RawValues = new List<CurrentValueRaw>(payload.Length / MessageSpecs.PAYLOAD_LENGTH_CURRENT_VALUE);
            for (int i = 0; i < payload.Length; i += MessageSpecs.PAYLOAD_LENGTH_CURRENT_VALUE)
            {
                var value = new CurrentValueRaw();
                ParserUtil.Parse(payload, ref index, ref value.Int16Value);
                result.RawValues.Add(value);
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseAnalogOutputPayload(byte[] payload)
        {
            int index = 0;
            var result = new AnalogOutputValuesByIdReply();

            if (payload.Length % MessageSpecs.PAYLOAD_LENGTH_ANALOG_OUTPUT_VALUE != 0)
            {
                LogError($"Unexpected payload length.", $"Expected: multiple of {MessageSpecs.PAYLOAD_LENGTH_ANALOG_OUTPUT_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            result.Values = new List<AnalogOutputValue>(payload.Length / MessageSpecs.PAYLOAD_LENGTH_ANALOG_OUTPUT_VALUE);
            for (int i = 0; i < payload.Length; i += MessageSpecs.PAYLOAD_LENGTH_ANALOG_OUTPUT_VALUE)
            {
                var value = new AnalogOutputValue();
                byte type = 0;
                ParserUtil.Parse(payload, ref index, ref type);
                if (0xFF == type)
                {
                    value.IsAutomaticMode = true;
                    ParserUtil.Parse(payload, ref index, ref value.Value);
                }
                else
                {
                    index++;
                    value.IsAutomaticMode = false;
                    value.Value = type;
                }

                result.Values.Add(value);
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseDigitalOutputPayload(byte[] payload)
        {
            int index = 0;
            var result = new DigitalOutputValuesByIdReply();

            if (payload.Length % MessageSpecs.PAYLOAD_LENGTH_DIGITAL_OUTPUT_VALUE != 0)
            {
                LogError($"Unexpected payload length.", $"Expected: multiple of {MessageSpecs.PAYLOAD_LENGTH_DIGITAL_OUTPUT_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            result.Values = new List<DigitalOutputValue>(payload.Length / MessageSpecs.PAYLOAD_LENGTH_DIGITAL_OUTPUT_VALUE);
            for (int i = 0; i < payload.Length; i += MessageSpecs.PAYLOAD_LENGTH_DIGITAL_OUTPUT_VALUE)
            {
                var value = new DigitalOutputValue();
                byte type = 0;
                ParserUtil.Parse(payload, ref index, ref type);
                if (0x41 == type)
                {
                    value.IsAutomaticMode = true;
                    ParserUtil.Parse(payload, ref index, ref value.IsTurnedOn);
                }
                else
                {
                    index++;
                    value.IsAutomaticMode = false;
                    switch (type)
                    {
                        case 0x00:
                        case (byte)'0':
                            value.IsTurnedOn = false;
                            break;
                        case (byte)'1':
                            value.IsTurnedOn = true;
                            break;
                        default:
                            LogError($"Invalid mode byte received.", $"Received mode byte={StringUtils.ToHexString(type)};\n" +
                                $"Payload={StringUtils.ToHexString(payload)};\n" +
                                $"Byte-Index: {i}; Setting the value to OFF.");
                            value.IsTurnedOn = false;
                            result.IsParsedWithWarnings = true;
                            break;
                    }
                }

                result.Values.Add(value);
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseDigitalInputPayload(byte[] payload)
        {
            int index = 0;

            var result = new DigitalInputValuesReply();

            if (payload.Length % MessageSpecs.PAYLOAD_LENGTH_DIGITAL_INPUT_VALUE != 0)
            {
                LogError($"Unexpected payload length.", $"Expected: multiple of {MessageSpecs.PAYLOAD_LENGTH_DIGITAL_INPUT_VALUE}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            result.Values = new List<DigitalInputValue>(payload.Length / MessageSpecs.PAYLOAD_LENGTH_DIGITAL_INPUT_VALUE);
            for (int i = 0; i < payload.Length; i += MessageSpecs.PAYLOAD_LENGTH_DIGITAL_INPUT_VALUE)
            {
                var value = new DigitalInputValue();
                byte type = 0;
                ParserUtil.Parse(payload, ref index, ref type);
                if (0x41 == type)
                {
                    value.IsAutomaticMode = true;
                    ParserUtil.Parse(payload, ref index, ref value.IsTurnedOn);
                }
                else
                {
                    index++;
                    value.IsAutomaticMode = false;
                    switch (type)
                    {
                        case 0x00:
                        case (byte)'0':
                            value.IsTurnedOn = false;
                            break;
                        case (byte)'1':
                            value.IsTurnedOn = true;
                            break;
                        default:
                            LogError($"Invalid mode byte received.", $"Received mode byte={StringUtils.ToHexString(type)};\n" +
                                $"Payload={StringUtils.ToHexString(payload)};\n" +
                                $"Byte-Index: {i}; Setting the value to OFF.");
                            value.IsTurnedOn = false;
                            result.IsParsedWithWarnings = true;
                            break;
                    }
                }

                result.Values.Add(value);
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseDigitalManualOperationPayload(byte[] payload)
        {
            int index = 0;
            var result = new DigitalManualOperationValuesReply();

            if (payload.Length % MessageSpecs.PAYLOAD_LENGTH_DIGITAL_MANUAL_OPERATION_VALUES >= 1)
            {
                LogError($"Unexpected payload length.", $"Expected: multiple of {MessageSpecs.PAYLOAD_LENGTH_DIGITAL_MANUAL_OPERATION_VALUES}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            result.Values = new List<DigitalManualOperationValue>(payload.Length / MessageSpecs.PAYLOAD_LENGTH_DIGITAL_MANUAL_OPERATION_VALUES);
            for (int i = 0; i < payload.Length; i += MessageSpecs.PAYLOAD_LENGTH_DIGITAL_MANUAL_OPERATION_VALUES)
            {
                var value = new DigitalManualOperationValue();
                byte type = 0;
                ParserUtil.Parse(payload, ref index, ref type);

                switch (type)
                {
                    case (byte)'1':
                        value.IsTurnedOn = true;
                        break;
                    case 0x0:
                    case (byte)'0':
                    case 0x41:
                        value.IsTurnedOn = false;
                        break;
                    default:
                        LogError($"Invalid mode byte received.", $"Received mode byte={StringUtils.ToHexString(type)};\n" +
                            $"Payload={StringUtils.ToHexString(payload)};\n" +
                            $"Byte-Index: {i}; Setting the value to OFF.");
                        value.IsTurnedOn = false;
                        result.IsParsedWithWarnings = true;
                        break;
                }

                result.Values.Add(value);
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseParameterChangedPayload(byte[] payload)
        {
            int index = 0;

            var result = new ParameterChangedReply();
            if (MessageSpecs.PAYLOAD_LENGTH_PARAMETER_HAS_CHANGED != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_PARAMETER_HAS_CHANGED}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            ParserUtil.Parse(payload, ref index, ref result.ParamId);
            ParserUtil.Parse(payload, ref index, ref result.RawValue.Value);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseHeatingTimeChangedPayload(byte[] payload)
        {
            var errorCode = ParseHeatingTimeEntryPayload(payload, out var result);
            MessageCallback.Callback(result, errorCode);
            return true;
        }

        protected virtual bool ParseResetToDefaultValuesPayload(byte[] payload)
        {
            int index = 0;
            SetDefaultValuesReply result = new SetDefaultValuesReply();

            switch (payload.Length)
            {
                case MessageSpecs.PAYLOAD_LENGTH_RESET_TO_DEFAULT_REFUSED:
                    {
                        result.WasAccepted = false;
                        byte helper = 255;
                        ParserUtil.Parse(payload, ref index, ref helper);
                        if (helper != 0x00)
                        {
                            LogError($"Unexpected status byte after reset command received.", $"Expected: {StringUtils.ToHexString((byte)0x00)}, Actual: {StringUtils.ToHexString(helper)}");
                        }

                        MessageCallback.Callback(result, ErrorCode.Success);
                        return true;
                    }
                case MessageSpecs.PAYLOAD_LENGTH_RESET_TO_DEFAULT_ACCEPTED:
                    {
                        result.WasAccepted = true;
                        byte helper = 255;
                        ParserUtil.Parse(payload, ref index, ref result.Method);
                        ParserUtil.Parse(payload, ref index, ref helper);
                        if (0x01 != helper)
                        {
                            LogError($"Unexpected status byte after reset command received.", $"Expected: {StringUtils.ToHexString((byte)0x01)}, Actual: {StringUtils.ToHexString(helper)}");
                            result.WasAccepted = false;
                        }
                        MessageCallback.Callback(result, ErrorCode.Success);
                        return true;
                    }
                default:
                    LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_RESET_TO_DEFAULT_REFUSED} or {MessageSpecs.PAYLOAD_LENGTH_RESET_TO_DEFAULT_ACCEPTED}, Actual: {payload.Length}");
                    MessageCallback.Callback(result, ErrorCode.FormatError);
                    return false;
            }
        }

        private bool ParseBoilerAndSystemStatusPayload(byte[] payload)
        {
            int index = 0;
            var result = new BoilerAndSystemConditionReply();
            if (MessageSpecs.PAYLOAD_LENGTH_WELVADEXBUS_BOILEREVENT > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_WELVADEXBUS_BOILEREVENT}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            ParserUtil.Parse(payload, ref index, ref result.SystemState);
            ParserUtil.Parse(payload, ref index, ref result.BoilerState);
            string texts = "";
            ParserUtil.Parse(payload, ref index, ref texts);
            if (!texts.Contains(';', StringComparison.Ordinal))
            {
                LogError("Expected state texts parameter to contain a ';' but it did not.", "State texts='" + texts + "'");
            }
            else
            {
                var splitResult = texts.Split(';');
                if (splitResult.Length != 2)
                {
                    LogWarning($"Unexpected number of state texts: Expected 2, Actual: {splitResult.Length}", "State texts='" + texts + "'");
                }

                if (splitResult.Length > 0)
                {
                    result.SystemStateText = splitResult[0];
                }
                if (splitResult.Length > 1)
                {
                    result.BoilerStateText = splitResult[1];
                }
            }
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseVersionAndSystemTimePayload(byte[] payload)
        {
            VersionAndSystemTimeReply result = new VersionAndSystemTimeReply();
            if (MessageSpecs.PAYLOAD_LENGTH_WELVADEXBUS_SYSTEMTIME != payload.Length &&
                MessageSpecs.PAYLOAD_LENGTH_WELVADEXBUS_SYSTEMTIME_V2 != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_WELVADEXBUS_SYSTEMTIME} or {MessageSpecs.PAYLOAD_LENGTH_WELVADEXBUS_SYSTEMTIME_V2}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            var sec = (int)payload[4];
            var min = (int)payload[5];
            var hour = (int)payload[6];
            var day = (int)payload[7];
            var month = (int)payload[8];
            var year = payload[10] + 2000; /* year is 'BCD encoded', so '20', not '2020' so the calculation works */
            result.SystemTime = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Local);

            DateTime? releaseDate = null;
            if (payload.Length == MessageSpecs.PAYLOAD_LENGTH_WELVADEXBUS_SYSTEMTIME_V2)
            {
                ParseVersionReleaseDate(payload.Skip(MessageSpecs.PAYLOAD_LENGTH_WELVADEXBUS_SYSTEMTIME).ToArray(), out releaseDate);
            }
            result.Version = ParseSystemVersion(payload, releaseDate);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual Version ParseSystemVersion(byte[] payload, DateTime? releaseDate)
        {
            return new Version((int)MessageParserUtil.ConvertBcdToByte(payload[0]),
                (int)MessageParserUtil.ConvertBcdToByte(payload[1]),
                (int)MessageParserUtil.ConvertBcdToByte(payload[2]),
                (int)MessageParserUtil.ConvertBcdToByte(payload[3]), releaseDate);
        }

        protected virtual ErrorCode ParseVersionReleaseDate(byte[] payload, out DateTime? releaseDate)
        {
            if (payload.Length != MessageSpecs.PAYLOAD_LENGTH_RELEASE_DATE)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_RELEASE_DATE}, Actual: {payload.Length}");
                releaseDate = null;
                return ErrorCode.FormatError;
            }

            string dateStr = "";
            var index = 0;
            ParserUtil.Parse(payload, ref index, ref dateStr);
            string releaseDateFormatted = System.Text.RegularExpressions.Regex.Replace(dateStr, "[^0-9]", ".");
            try
            {
                releaseDate = DateTime.ParseExact(releaseDateFormatted, "dd.MM.yy", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException ex)
            {
                releaseDate = null;
                LogError($"Failed to parse release date string '{dateStr}'.", ex.Message);
            }
            return ErrorCode.Success;
        }

        protected virtual bool ParseTouchVersionPayload(byte[] payload)
        {
            int index = 0;
            var result = new TouchVersionReply();
            string versionString = "";
            ParserUtil.Parse(payload, ref index, ref versionString);

            if (string.IsNullOrWhiteSpace(versionString))
            {
                result.Version = Version.ZeroVersion;
            }
            else
            {
                var versionParts = new System.Text.RegularExpressions.Regex(@"\d+")
                    .Matches(versionString).Select(m => int.TryParse(m.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var helper) ? helper : 0)
                    .ToArray();
               
                if (versionParts.Length == 0)
                {
                    MessageCallback.Callback(result, ErrorCode.Success);
                    LogError("Failed to parse touch version.", "Version string='" + versionString + "'");
                    return true;
                }

                var major = versionParts.Length > 0 ? versionParts[0] : 0;
                var minor = versionParts.Length > 1 ? versionParts[1] : 0;
                var rev = versionParts.Length > 2 ? versionParts[2] : 0;
                var compile = versionParts.Length > 3 ? versionParts[3] : 0;

                result.Version = new Version(major, minor, rev, compile);
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseVisualizationStatusFlagPayload(byte[] payload)
        {
            int index = 0;

            var result = new VisualizationStatusFlagReply();
            if (MessageSpecs.PAYLOAD_LENGTH_VISUALIZATION_STATUS_FLAGS != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_VISUALIZATION_STATUS_FLAGS}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.Status);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseSetTextsLanguagePayload(byte[] payload)
        {
            int index = 0;

            var result = new SetRequestedTextsLanguageReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SET_REQUESTED_TEXTS_LANGUAGE != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_SET_REQUESTED_TEXTS_LANGUAGE}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.Language);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseSetControllerLanguagePayload(byte[] payload)
        {
            int index = 0;

            var result = new SetControllerLanguageReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SET_CONTROLLER_LANGUAGE != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_SET_CONTROLLER_LANGUAGE}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.Language);
            ParserUtil.Parse(payload, ref index, ref result.WasSuccessful);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseGetAccessRightsPayload(byte[] payload)
        {
            int index = 0;
            var result = new GetAccessRightsReply();
            if (MessageSpecs.PAYLOAD_LENGTH_GET_ACCESS_RIGHTS != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_GET_ACCESS_RIGHTS}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }
            ParserUtil.Parse(payload, ref index, ref result.Permission);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseTurnBoilerOnOffPayload(byte[] payload)
        {
            int index = 0;
            var result = new BoilerRemoteControlReply();
            if (MessageSpecs.PAYLOAD_LENGTH_TURN_BOILER_ON_OFF != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_TURN_BOILER_ON_OFF}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.SystemState);
            MessageCallback.Callback(result, ErrorCode.Success);
            return (ushort)result.SystemState != 0;
        }

        protected virtual bool ParseHeatingCircuitStatePayload(byte[] payload)
        {
            int index = 0;
            var result = new HeatingCircuitStateReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SWITCH_HEATING_CIRCUITS_ON_OFF != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_SWITCH_HEATING_CIRCUITS_ON_OFF}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.ChangeWasAttempted);
            ParserUtil.Parse(payload, ref index, ref result.State);
            MessageCallback.Callback(result, result.State == HeatingCircuitState.Unknown ? ErrorCode.FormatError : ErrorCode.Success);

            return result.State != HeatingCircuitState.Unknown;
        }

        protected virtual bool ParseWaterBoilerStatePayload(byte[] payload)
        {
            int index = 0;
            var result = new WaterBoilerStateReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SWITCH_WATER_BOILER_ON_OFF != payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_SWITCH_WATER_BOILER_ON_OFF}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.WasChangeAttempted);
            ParserUtil.Parse(payload, ref index, ref result.State);
            MessageCallback.Callback(result, result.State == WaterBoilerState.Unknown ? ErrorCode.FormatError : ErrorCode.Success);

            return result.State != WaterBoilerState.Unknown;
        }

        protected virtual bool ParseSetForcingPayload(byte[] payload)
        {
            int index = 0;
            var result = new SetForcingReply();
            string forcingResult = "";
            ParserUtil.Parse(payload, ref index, ref forcingResult);

            ErrorCode status = ErrorCode.Success;
            switch (forcingResult)
            {
                case "OK;TEST STOP":
                case "OK;TEST STOPP;":
                case "OK;TEST STOP;":
                    result.IsEnabled = false;
                    break;
                case "OK;TEST START":
                case "OK;TEST START;":
                    result.IsEnabled = true;
                    break;
                default:
                    LogError("Unexpected forcing text command value.", "Received text command='" + forcingResult + "'. Setting forcing enabled to FALSE.");
                    result.IsEnabled = false;
                    status = ErrorCode.FormatError;
                    break;
            }

            MessageCallback.Callback(result, status);
            return status == ErrorCode.Success;
        }

        protected virtual bool ParseSetDigitalOutputPayload(byte[] payload)
        {
            int index = 0;
            var result = new SetDigitalOutputReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SET_DIGITAL_OUTPUT > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_SET_DIGITAL_OUTPUT}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            byte mode = 0;
            ParserUtil.Parse(payload, ref index, ref mode);

            result.Value.IsAutomaticMode = (mode == 0x41); // 0x41 = auto
            if (!result.Value.IsAutomaticMode)
            {
                switch (mode)
                {
                    case 0x30:
                        result.Value.IsTurnedOn = false;
                        break;
                    case 0x31:
                        result.Value.IsTurnedOn = true;
                        break;
                    default:
                        LogError("Invalid mode byte.", "Received mode byte=" + StringUtils.ToHexString(mode));
                        MessageCallback.Callback(result, ErrorCode.FormatError);
                        return false;
                }
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseSetDigitalInputPayload(byte[] payload)
        {
            int index = 0;
            var result = new SetDigitalInputReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SET_MANUAL_OPERATION > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_SET_MANUAL_OPERATION}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            byte mode = 0;
            ParserUtil.Parse(payload, ref index, ref mode);

            result.Value.IsAutomaticMode = (mode == 0x41); // 0x41 = auto
            if (!result.Value.IsAutomaticMode)
            {
                switch (mode)
                {
                    case 0x30:
                        result.Value.IsTurnedOn = false;
                        break;
                    case 0x31:
                        result.Value.IsTurnedOn = true;
                        break;
                    default:
                        LogError("Invalid mode byte.", "Received mode byte=" + StringUtils.ToHexString(mode));
                        MessageCallback.Callback(result, ErrorCode.FormatError);
                        return false;
                }
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseSetAnalogOutputPayload(byte[] payload)
        {
            int index = 0;
            var result = new SetAnalogOutputReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SET_ANALOG_OUTPUT > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_SET_ANALOG_OUTPUT}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            byte mode = 0;
            ParserUtil.Parse(payload, ref index, ref mode);

            if (mode == 0xFF) // 0xFF = auto
            {
                result.IsAutomaticMode = true;
            }
            else if (mode <= 0x64)
            {
                result.IsAutomaticMode = false;
                result.ValuePercentage = mode;
            }
            else
            {
                LogError("Invalid mode byte.", "Received mode byte=" + StringUtils.ToHexString(mode));
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseSetManualOperationVariablePayload(byte[] payload)
        {
            int index = 0;
            var result = new SetManualOperationReply();
            if (MessageSpecs.PAYLOAD_LENGTH_SET_MANUAL_OPERATION > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected minimum: {MessageSpecs.PAYLOAD_LENGTH_SET_MANUAL_OPERATION}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            byte mode = 0;
            ParserUtil.Parse(payload, ref index, ref mode);
            switch (mode)
            {
                case 0x30:
                    result.Value.IsTurnedOn = false;
                    break;
                case 0x31:
                    result.Value.IsTurnedOn = true;
                    break;
                default:
                    LogError("Invalid mode byte." + StringUtils.ToHexString(mode));
                    MessageCallback.Callback(result, ErrorCode.FormatError);
                    return false;
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        private bool ParseExternalDisplayFunctionsPayload(byte[] payload)
        {
            if (MessageSpecs.PAYLOAD_LENGTH_EXTERNAL_DISPLAY_FUNCTION_MIN > payload.Length)
            {
                LogError($"Unexpected payload length.", $"Expected min: {MessageSpecs.PAYLOAD_LENGTH_EXTERNAL_DISPLAY_FUNCTION_MIN}, Actual: {payload.Length}.");
                return false;
            }

            byte subCmd = 0;
            var index = 0;
            ParserUtil.Parse(payload, ref index, ref subCmd);
            if (0x01 != subCmd &&
                SystemExternalFunctions.TriggerMasterDisplayButton != subCmd &&
                SystemExternalFunctions.SetBoilerType != subCmd)
            {
                LogError($"Unknown sub-command byte.", $"Received sub-command byte={StringUtils.ToHexString(subCmd)}");
                return false;
            }


            var subPayload = payload.Skip(index).ToArray();

            var result = subCmd switch
            {
                0x01 => ParseExternalDisplayFunctionAcknowledgeError(subPayload),
                SystemExternalFunctions.TriggerMasterDisplayButton => ParseExternalDisplayFunctionTriggerButton(subPayload),
                SystemExternalFunctions.SetBoilerType => ParseExternalDisplayFunctionSetBoilerReleaseCode(subPayload),
                _ => ErrorCode.UnknownError
            };

            return result == ErrorCode.Success;
        }

        private ErrorCode ParseExternalDisplayFunctionAcknowledgeError(byte[] payload)
        {
            int index = 0;
            var result = new AcknowledgeErrorReply();
            if (MessageSpecs.PAYLOAD_LENGTH_EXTERNAL_CMD_ACK_ERR != payload.Length)
            {
                LogError($"Unexpected payload length for sub-command.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_EXTERNAL_CMD_ACK_ERR}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            ParserUtil.Parse(payload, ref index, ref result.ErrorId);
            MessageCallback.Callback(result, ErrorCode.Success);
            return ErrorCode.Success;
        }

        private ErrorCode ParseExternalDisplayFunctionTriggerButton(byte[] payload)
        {
            int index = 0;
            var result = new TriggerMasterDisplayButtonReply();
            if (MessageSpecs.PAYLOAD_LENGTH_EXTERNAL_CMD_TRIGGER_BUTTON != payload.Length)
            {
                LogError($"Unexpected payload length for sub-command.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_EXTERNAL_CMD_TRIGGER_BUTTON}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            ParserUtil.Parse(payload, ref index, ref result.Function);

            if ((ushort)result.Function == 0x00)
            {
                LogError("Unknown button function for trigger master display button message.");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return ErrorCode.Success;
        }

        private ErrorCode ParseExternalDisplayFunctionSetBoilerReleaseCode(byte[] payload)
        {
            int index = 0;
            var result = new SetBoilerReleaseReply();
            if (MessageSpecs.PAYLOAD_LENGTH_EXTERNAL_CMD_SET_BOILER_RELEASE_CODE != payload.Length)
            {
                LogError($"Unexpected payload length for sub-command.", $"Expected: {MessageSpecs.PAYLOAD_LENGTH_EXTERNAL_CMD_SET_BOILER_RELEASE_CODE}, Actual: {payload.Length}");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            ParserUtil.Parse(payload, ref index, ref result.Code);

            if (result.Code == BoilerReleaseCode.Unknown)
            {
                LogError("Unknown boiler release code value.");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return ErrorCode.FormatError;
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return ErrorCode.Success;
        }

        protected virtual bool ParseCounterArrayPayload(byte[] payload)
        {
            int index = 0;

            var counterArray = new List<(byte typeId, ushort counter)>();
            var result = new GetCountersArrayReply()
            {
                IdMappings = counterArray,
            };

            const int lengthOfEachCounterMapping = 3; // 1 byte typeId + 2 bytes counter value
            if (payload.Length % lengthOfEachCounterMapping != 0)
            {
                LogError($"Unexpected payload length.", $"Expected a multiple of: {lengthOfEachCounterMapping}, Actual: {payload.Length}.");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            while (lengthOfEachCounterMapping <= payload.Length - index)
            {
                byte typeIdOfCounter = 0;
                ushort counterValue = 0;
                ParserUtil.Parse(payload, ref index, ref counterValue);
                ParserUtil.Parse(payload, ref index, ref typeIdOfCounter);

                counterArray.Add((typeIdOfCounter, counterValue));
            }

            if (counterArray.Count == 0)
            {
                Logger.Warn("Received internal counter array without any content.");
            }

            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        protected virtual bool ParseSetCounterValuePayload(byte[] payload)
        {
            int index = 0;
            var result = new SetInternalCounterReply();
            if (payload.Length != 1)
            {
                LogError($"Unexpected payload length.", $"Expected {1}, Actual: {payload.Length}.");
                MessageCallback.Callback(result, ErrorCode.FormatError);
                return false;
            }

            ParserUtil.Parse(payload, ref index, ref result.WasSuccessful);
            MessageCallback.Callback(result, ErrorCode.Success);
            return true;
        }

        #region Log Functions
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void LogError(string reason, string? additionalInfo = null)
        {
            ParserUtil.LogError(reason, additionalInfo);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void LogWarning(string reason, string? additionalInfo = null)
        {
            ParserUtil.LogWarning(reason, additionalInfo);
        }
        #endregion
    }
}
