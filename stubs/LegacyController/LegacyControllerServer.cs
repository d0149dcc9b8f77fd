// Stand-in for a legacy boiler controller (LTC 3200 family) on TCP: it speaks the framed legacy
// protocol (start word, escaping, checksum; codes from Communication.Legacy) and answers each request
// from its ControllerState. Tests start it in-process on a free loopback port.

using System.Net;
using System.Net.Sockets;
using System.Text;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageParser.Common;
using Communication.Legacy.Util;
using Cmd = Communication.Legacy.ProtocolImpl.MessageBuilder.Common.MessageBuilderDefs.CommandId;
using Msg = Communication.Legacy.ProtocolImpl.MessageParser.Common.MessageParserDefs.MessageId;

namespace LegacyController;

/// <summary>
/// Listens on 127.0.0.1 and serves any number of clients from one <see cref="ControllerState"/>.
/// </summary>
public sealed class LegacyControllerServer : IDisposable
{
    private static readonly Encoding Latin1 = Encoding.Latin1;

    private readonly List<TcpClient> _clients = new();
    private TcpListener _listener;
    private CancellationTokenSource _stop;

    /// <summary>List read positions by first-entry command.</summary>
    private readonly Dictionary<Cmd, int> _listCursors = new();

    internal ControllerState State { get; } = new();

    /// <summary>Number of frames received with a valid checksum.</summary>
    public int RequestCount { get; private set; }

    /// <summary>Starts listening; port 0 picks a free one. Returns the bound port.</summary>
    public int Start(int port = 0)
    {
        _stop = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync(_stop.Token);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    /// <summary>Closes every open client connection, as a cut cable would; new ones are still accepted.</summary>
    public void DropConnections()
    {
        lock (_clients)
        {
            _clients.ForEach(x => x.Dispose());
            _clients.Clear();
        }
    }

    /// <summary>
    /// Sets the configuration code of a group as on the controller's own panel and tells every client with a
    /// parameter-changed message (naming no menu parameter), on which a client reads the configuration codes again.
    /// </summary>
    public void ChangeConfigurationCode(int group, uint code)
    {
        lock (State.SyncRoot)
        {
            State.ConfigurationCodes[group] = (code, State.ConfigurationCodes[group].Options);
        }

        var message = Encode((byte)Msg.ParameterValueHasChanged, AddU16(AddU16(new List<byte>(), 0), 0));
        lock (_clients)
        {
            foreach (var client in _clients)
            {
                try
                {
                    lock (client)
                    {
                        client.GetStream().Write(message);
                    }
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
                {
                    // the connection was closed
                }
            }
        }
    }

    public void Dispose()
    {
        _stop?.Cancel();
        _listener?.Stop();
        DropConnections();
    }

    private async Task AcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(token);
            }
            catch (Exception)
            {
                return;
            }

            lock (_clients)
            {
                _clients.Add(client);
            }

            _ = Task.Run(() => Serve(client), token);
        }
    }

    /// <summary>
    /// Reads PC frames (02 FD 00 LEN CMD payload CRC, escaped from the third byte on) and answers
    /// each one with a valid checksum.
    /// </summary>
    private void Serve(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var frame = new List<byte>();
            byte previous = 0;
            var inFrame = false;
            var escape = -1;
            var buffer = new byte[512];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var b = buffer[i];
                    if (previous == ControlCharacters.FIRST_BYTE_START_WORD && b == ControlCharacters.SECOND_BYTE_START_WORD)
                    {
                        frame.Clear();
                        frame.Add(previous);
                        frame.Add(b);
                        inFrame = true;
                        escape = -1;
                        previous = b;
                        continue;
                    }

                    previous = b;
                    if (!inFrame)
                    {
                        continue;
                    }

                    if (escape >= 0)
                    {
                        b = ControlCharacters.ALL.First(x => x.Replacement1 == escape && x.Replacement2 == b).Value;
                        escape = -1;
                    }
                    else if (ControlCharacters.REVERSE_FIRST_BYTES.Contains(b))
                    {
                        escape = b;
                        continue;
                    }

                    frame.Add(b);
                    // 02 FD mode len cmd payload(len - 1) crc
                    if (frame.Count >= 4 && frame.Count == frame[3] + 5)
                    {
                        inFrame = false;
                        var crc = frame[^1];
                        frame.RemoveAt(frame.Count - 1);
                        if (ChecksumUtil.CalculateCrc(frame) == crc)
                        {
                            RequestCount++;
                            var reply = Handle((Cmd)frame[4], frame.Skip(5).ToArray());
                            if (reply != null)
                            {
                                var bytes = Encode(reply.Value.Id, reply.Value.Payload);
                                lock (client)
                                {
                                    stream.Write(bytes);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
            // the connection was closed
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>Builds an escaped reply frame: 02 FD REPLY_MODE LEN ID payload CRC.</summary>
    public static byte[] Encode(byte messageId, IReadOnlyCollection<byte> payload)
    {
        var raw = new List<byte> { ControlCharacters.FIRST_BYTE_START_WORD, ControlCharacters.SECOND_BYTE_START_WORD, MessageParserDefs.REPLY_MODE, (byte)(payload.Count + 1), messageId };
        raw.AddRange(payload);
        raw.Add(ChecksumUtil.CalculateCrc(raw));
        var result = new List<byte>(raw.Count + 4) { raw[0], raw[1] };
        foreach (var b in raw.Skip(2))
        {
            if (ControlCharacters.REPLACEMENTS.TryGetValue(b, out var control))
            {
                result.Add(control.Replacement1);
                result.Add(control.Replacement2);
            }
            else
            {
                result.Add(b);
            }
        }

        return result.ToArray();
    }

    private (byte Id, List<byte> Payload)? Handle(Cmd cmd, byte[] p)
    {
        var s = State;
        lock (s.SyncRoot)
        {
            var o = new List<byte>();
            switch (cmd)
            {
                case Cmd.Ping:
                    return Reply(Msg.Ping, o);
                case Cmd.Echo:
                    return Reply(Msg.Echo, p.ToList());
                case Cmd.GetSystemTimeAndVersion:
                {
                    var now = s.Now;
                    o.AddRange(s.Version);
                    o.AddRange(new[] { (byte)now.Second, (byte)now.Minute, (byte)now.Hour, (byte)now.Day, (byte)now.Month, (byte)0, (byte)(now.Year - 2000) });
                    o.AddRange(Latin1.GetBytes(s.ReleaseDate.ToString("dd.MM.yy", System.Globalization.CultureInfo.InvariantCulture)));
                    return Reply(Msg.SystemTimeAndVersion, o);
                }
                case Cmd.SetSystemTime:
                    s.ClockOffset = new DateTime(2000 + p[6], p[4], p[3], p[2], p[1], p[0]) - DateTime.Now;
                    return null;
                case Cmd.GetBoilerConfiguration:
                    s.ConfigurationCodes.ForEach(x => AddU32(AddU32(o, x.Code), x.Options));
                    return Reply(Msg.BoilerConfiguration, o);
                case Cmd.SetBoilerConfiguration:
                {
                    var group = p[0];
                    var (code, options) = (ReadU32(p, 1), ReadU32(p, 5));
                    options = (s.ConfigurationCodes[group].Options | options) & ~ReadU32(p, 9);
                    s.ConfigurationCodes[group] = (code, options);
                    o.Add(group);
                    return Reply(Msg.SetBoilerConfiguration, AddU32(AddU32(o, code), options));
                }
                case Cmd.GetCustomerAndBoilerIds:
                    if (p.Length >= 9)
                    {
                        s.CustomerNumber = ReadU32(p, 1);
                        s.BoilerNumber = ReadU32(p, 5);
                        if (p.Length >= 13)
                        {
                            s.EquipmentNumberSap = ReadU32(p, 9);
                        }
                    }

                    return Reply(Msg.CustomerAndBoilerData, AddU32(AddU32(AddU32(o, s.CustomerNumber), s.BoilerNumber), s.EquipmentNumberSap));
                case Cmd.SetRequestedTextsLanguage:
                    s.TextLanguage = p[0];
                    return Reply(Msg.RequestedTextsLanguage, new List<byte> { p[0] });
                case Cmd.SetControllerLanguage:
                    s.PanelLanguage = p[0];
                    return Reply(Msg.ControllerLanguage, new List<byte> { p[0], 1 });
                case Cmd.GetAccessLevel:
                {
                    var code = (short)ReadU16(p, 0);
                    s.Permission = code == -1 ? (byte)0 : s.UserCodes.GetValueOrDefault(code, (byte)9);
                    return Reply(Msg.AccessLevel, new List<byte> { s.Permission });
                }
                case Cmd.GetVisualizationStatusByte:
                    o.Add((byte)((s.ErrorLog.Count > 0 ? 0x01 : 0) | (s.IsForcingEnabled ? 0x80 : 0)));
                    return Reply(Msg.VisualizationStatusFlags, o);
                case Cmd.GetBoilerAndSystemCondition:
                    o.Add(s.Status.System);
                    o.Add(s.Status.Boiler);
                    o.AddRange(Latin1.GetBytes(s.Status.Texts));
                    return Reply(Msg.BoilerAndSystemCondition, o);
                case Cmd.GetTouchVersion:
                    return Reply(Msg.TouchVersion, o);
                case Cmd.GetCurrentValuesById:
                    for (var i = 0; i + 1 < p.Length; i += 2)
                    {
                        AddU16(o, (ushort)(s.LiveValues.TryGetValue(ReadU16(p, i), out var live) ? live.Value : 0));
                    }

                    return Reply(Msg.CurrentValuesById, o);
                case Cmd.GetDigitalOutputsById:
                    for (var i = 0; i + 1 < p.Length; i += 2)
                    {
                        var (automatic, on) = s.DigitalOutputs.GetValueOrDefault(ReadU16(p, i));
                        o.Add(automatic ? (byte)'A' : on ? (byte)'1' : (byte)'0');
                        o.Add(on ? (byte)1 : (byte)0);
                    }

                    return Reply(Msg.DigitalOutputsById, o);
                case Cmd.SetDigitalOutputValue:
                {
                    var mode = p[2];
                    s.DigitalOutputs[ReadU16(p, 0)] = (mode == 'A', mode == '1' || (mode == 'A' && s.DigitalOutputs.GetValueOrDefault(ReadU16(p, 0)).On));
                    return Reply(Msg.SetDigitalOutputValue, new List<byte> { mode });
                }
                case Cmd.GetParameterValue:
                {
                    var id = ReadU16(p, 0);
                    o.Add(0);
                    AddU16(o, id);
                    o.AddRange(new byte[4]);
                    AddU16(o, (ushort)(s.Parameters.TryGetValue(id, out var parameter) ? parameter.Value : 0));
                    return Reply(Msg.ParameterValue, o);
                }
                case Cmd.SetParameterValue:
                {
                    var id = ReadU16(p, 0);
                    if (s.Parameters.TryGetValue(id, out var parameter))
                    {
                        parameter.Value = Math.Clamp((short)ReadU16(p, 2), parameter.Min, parameter.Max);
                    }

                    AddU16(o, id);
                    AddU16(o, (ushort)(parameter?.Value ?? 0));
                    return Reply(Msg.ParameterValueHasChanged, o);
                }
                case Cmd.SetForcing:
                    s.IsForcingEnabled = !Latin1.GetString(p).EndsWith("STOP", StringComparison.Ordinal);
                    return Reply(Msg.SetForcing, Latin1.GetBytes(s.IsForcingEnabled ? "OK;TEST START" : "OK;TEST STOP").ToList());
                case Cmd.BoilerRemoteControl:
                    s.PowerState = ReadU16(p, 0);
                    return Reply(Msg.BoilerRemoteControl, AddU16(o, s.PowerState));
                case Cmd.ResetToDefaultValues:
                    foreach (var parameter in s.Parameters.Values)
                    {
                        parameter.Value = parameter.Default;
                    }

                    o.AddRange(p.Take(2));
                    o.Add(1);
                    return Reply(Msg.Reset, o);
                case Cmd.ExternalCommand:
                    if (p[0] == 1)
                    {
                        var number = (short)ReadU16(p, 1);
                        s.ErrorLog.RemoveAll(x => x.Number == number);
                    }

                    return Reply(Msg.ExternalCommand, p.Take(3).ToList());
                case Cmd.GetInternalCounter:
                    if (p.Length == 1 && p[0] == 100)
                    {
                        s.Counters.ForEach(x => AddU16(o, x.Value).Add(x.TypeId));
                        return Reply(Msg.GetCounterArray, o);
                    }

                    return Reply(Msg.SetCounterValue, new List<byte> { 1 });
                case Cmd.SetHeatingTime:
                {
                    var id = ReadU16(p, 0);
                    s.HeatingTimes[id] = p[2..10];
                    return Reply(Msg.HeatingTimeChanged, HeatingTimeEntry(new(id, s.HeatingTimes[id])));
                }
                case Cmd.GetErrorsNew:
                    return s.NewErrors.TryDequeue(out var newError) ? Reply(Msg.ErrorNew, ErrorEntry(newError, false)) : Reply(Msg.ErrorNew, new List<byte> { 0 });
                case Cmd.GetErrorsListEntryNextOrSameOrNotifyDuplicates when p.Length == 1 && p[0] == 3:
                    return null;
                default:
                    return HandleList(cmd, p);
            }
        }
    }

    /// <summary>
    /// A list is read with its first command (no payload), then its next command with 1 (next) or
    /// 0 (same again). An entry says whether more follow; an empty list is one byte 0.
    /// </summary>
    private (byte Id, List<byte> Payload)? HandleList(Cmd cmd, byte[] p)
    {
        var s = State;
        var isNext = p.Length == 1;
        var first = isNext ? (Cmd)((byte)cmd - 1) : cmd;
        var index = isNext ? _listCursors.GetValueOrDefault(first) + p[0] : 0;
        _listCursors[first] = index;

        List<List<byte>> entries = first switch
        {
            Cmd.GetMenuListEntry => s.Menu.Select(MenuEntry).ToList(),
            Cmd.GetParameterListEntry => s.Parameters.Values.Select(ParameterEntry).ToList(),
            Cmd.GetCurrentValuesListEntry => s.LiveValues.Values.Select(LiveValueEntry).ToList(),
            Cmd.GetParameterTextsListEntry => s.StringTexts.Select(x => TextEntry(AddU16(AddU16(new List<byte> { 0 }, x.ListId), x.ValueId), x.Text)).ToList(),
            Cmd.GetInfoTextsListEntry => s.InfoTexts.Select(x => TextEntry(AddU16(new List<byte> { 0 }, x.Id), x.Text)).ToList(),
            Cmd.GetUnitTextsListEntry => s.UnitTexts.Select(x => TextEntry(new List<byte> { 0, x.Id }, x.Text)).ToList(),
            Cmd.GetErrorsListEntry => s.ErrorLog.Select(x => ErrorEntry(x, false)).ToList(),
            Cmd.GetHeatingTimesListEntry => s.HeatingTimes.Select(HeatingTimeEntry).ToList(),
            _ => null,
        };
        if (entries == null)
        {
            return null;
        }

        var id = first switch
        {
            Cmd.GetMenuListEntry => Msg.MenuListEntry,
            Cmd.GetParameterListEntry => Msg.ParameterListEntry,
            Cmd.GetCurrentValuesListEntry => Msg.CurrentValuesListEntry,
            Cmd.GetParameterTextsListEntry => Msg.StringParameterTextsListEntry,
            Cmd.GetInfoTextsListEntry => Msg.InfoTextsListEntry,
            Cmd.GetUnitTextsListEntry => Msg.UnitTextsListEntry,
            Cmd.GetErrorsListEntry => Msg.ErrorListEntry,
            _ => Msg.HeatingTimesListEntry,
        };
        if (index >= entries.Count)
        {
            return Reply(id, new List<byte> { 0 });
        }

        var entry = entries[index];
        entry[0] = index < entries.Count - 1 ? (byte)1 : (byte)0;
        return Reply(id, entry);
    }

    private static List<byte> MenuEntry(MenuEntry x)
    {
        var o = new List<byte> { 0, (byte)x.DisplayType, x.ImageId };
        AddU16(AddU16(o, (ushort)x.CurrentLevel), (ushort)x.NextLevel);
        o.Add(x.ConfigGroup);
        AddU32(AddU32(AddU32(AddU32(o, x.ConfigCode), 0), 0), 0);
        o.Add(0); // permission: everybody
        AddU16(AddU16(o, x.ParamId), x.InfoId);
        o.AddRange(Latin1.GetBytes(x.Caption));
        return o;
    }

    private static List<byte> ParameterEntry(Parameter x)
    {
        var o = new List<byte> { 0 };
        AddU16(o, x.Id).Add(x.UnitId);
        o.Add(x.Decimals);
        foreach (var v in new[] { x.Scale, x.Value, x.Min, x.Max, x.Default })
        {
            AddU16(o, (ushort)v);
        }

        o.Add(0); // no limiting parameter
        return AddU16(o, 0);
    }

    private static List<byte> LiveValueEntry(LiveValue x)
    {
        var o = new List<byte> { 0 };
        AddU16(AddU16(o, (ushort)x.Scale), (ushort)x.Scale);
        o.Add(0);
        o.Add(x.UnitId);
        return AddU16(o, x.Id);
    }

    private static List<byte> TextEntry(List<byte> head, string text)
    {
        head.AddRange(Latin1.GetBytes(text));
        return head;
    }

    private static List<byte> HeatingTimeEntry(KeyValuePair<ushort, byte[]> x)
    {
        var o = AddU16(new List<byte> { 0 }, x.Key);
        o.AddRange(x.Value);
        return o;
    }

    private static List<byte> ErrorEntry(ErrorEntry x, bool next)
    {
        var o = new List<byte> { next ? (byte)1 : (byte)0 };
        AddU16(o, (ushort)x.Number);
        o.AddRange(new[] { x.AreaFlags, x.Event, (byte)x.Time.Second, (byte)x.Time.Minute, (byte)x.Time.Hour, (byte)x.Time.Day, (byte)x.Time.Month, (byte)(x.Time.Year - 2000) });
        o.AddRange(Latin1.GetBytes(x.Text));
        return o;
    }

    private static (byte, List<byte>) Reply(Msg id, List<byte> payload) => ((byte)id, payload);

    private static List<byte> AddU16(List<byte> o, ushort v)
    {
        o.Add((byte)(v >> 8));
        o.Add((byte)v);
        return o;
    }

    private static List<byte> AddU32(List<byte> o, uint v)
    {
        AddU16(o, (ushort)(v >> 16));
        return AddU16(o, (ushort)v);
    }

    private static ushort ReadU16(byte[] p, int i) => (ushort)((p[i] << 8) | p[i + 1]);

    private static uint ReadU32(byte[] p, int i) => ((uint)ReadU16(p, i) << 16) | ReadU16(p, i + 2);
}
