/*
 * Tests the legacy Ltc3200 protocol at three levels. Frames are built by Ltc3200MessageBuilder and
 * parsed by OperationHandler from a fixed reply. The reply parsers of Rs232ProtocolApi run against
 * LegacyControllerServer over loopback TCP, and the helpers for scaling, unique ids, menu tree,
 * components and descriptors are checked on their own. AnsweringAdapter replaces the transport by
 * raising DataReceived inside Send with whatever Reply holds. StandIn starts the server, connects
 * an API and stores the controller version in the shared Context before any list is requested.
 */
using Common;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Common;
using Communication.Legacy.ProtocolImpl.MessageBuilder.Ltc;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using Communication.Medium;
using LegacyController;
using Xunit;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.Tests;

/// <summary>
/// The wire format, the reply parsers, value scaling, ids and the builders of menu tree, components
/// and descriptors.
/// </summary>
public class ProtocolTests
{
    private static Context LtcContext() => new(BoilerControllerType.Ltc3200, null) { ConnectedBoilerVersion = new Version(53, 4, 5, 14) };

    /// <summary>
    /// XOR over all bytes of each byte and that byte shifted left one place, truncated to eight
    /// bits; a lone 0x22 gives 0x22 ^ 0x44 = 0x66.
    /// </summary>
    private static byte Crc(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (c, b) => (byte)(c ^ b ^ (b << 1)));

    [Fact]
    public void Frame_IsBuiltWithLengthCommandCrcAndEscapedControlBytes()
    {
        var frame = new Ltc3200MessageBuilder(LtcContext()).Build(new Echo { Text = "\u0002A" });

        // 0x00 0x03 is the length: three bytes, the command 0x22 plus the payload 0x02 and 'A'.
        var raw = new List<byte> { 0x02, 0xFD, 0x00, 0x03, 0x22, 0x02, (byte)'A' };
        // The CRC covers every byte before it, header included.
        raw.Add(Crc(raw));
        // After the first two bytes, each 0x02 becomes 0x10 0x22 and each 0x10 becomes 0x10 0x30,
        // the CRC included; the payload's 0x02 therefore goes out as 0x10 0x22.
        var expected = raw.Take(2).Concat(raw.Skip(2).SelectMany(b => b == 0x02 ? new byte[] { 0x10, 0x22 } : b == 0x10 ? new byte[] { 0x10, 0x30 } : new[] { b }));
        Assert.Equal(expected, frame);
    }

    [Fact]
    public void ReplyFrame_IsParsedAfterUnescaping_AndABadCrcIsRejected()
    {
        var adapter = new AnsweringAdapter();
        using var handler = new OperationHandler(adapter, LtcContext());

        // The payload contains 0x02 and 0x10 themselves, so the text comes back whole only if the
        // frame is escaped and then unescaped again.
        adapter.Reply = LegacyControllerServer.Encode(0x22, "\u0002\u0010ok".Select(c => (byte)c).ToArray());
        var (echo, error) = handler.GetResponseWithoutRequestData<Echo>(MessageBuilderDefs.CommandId.Echo, CancellationToken.None, 1000);
        Assert.Equal(ErrorCode.Success, error);
        Assert.Equal("\u0002\u0010ok", echo.Text);

        var corrupted = LegacyControllerServer.Encode(0x21, Array.Empty<byte>());
        // Flipping bits in the last byte, the CRC, makes the frame invalid. It is not accepted, so
        // the ping waits out its limit and reports Timeout.
        corrupted[^1] ^= 0x55;
        adapter.Reply = corrupted;
        Assert.Equal(ErrorCode.Timeout, handler.GetResponseWithoutRequestData<PingReply>(MessageBuilderDefs.CommandId.Ping, CancellationToken.None, 300).Item2);
    }

    [Fact]
    public void ReplyParsers_ReadTheControllersIdsConfigurationAndStatus()
    {
        using var standIn = new StandIn();
        var api = standIn.Api;

        Assert.Equal(ErrorCode.Success, api.RequestConfigurationCodes(CancellationToken.None, out var configuration));
        Assert.Equal(standIn.Server.State.ConfigurationCodes.Select(x => x.Code), configuration.BoilerConfigurationCodes.Select(x => x.Code));
        // The two codes are expected in groups 0 and 1.
        Assert.Equal(new byte[] { 0, 1 }, configuration.BoilerConfigurationCodes.Select(x => x.Group));

        Assert.Equal(ErrorCode.Success, api.RequestGetCustomerAndBoilerIds(CancellationToken.None, out var ids));
        // Customer and boiler numbers are fixed values, while the SAP number comes from the server
        // state and is flagged as included.
        Assert.Equal((4711u, 815u, standIn.Server.State.EquipmentNumberSap, true), (ids.CustomerNumber, ids.BoilerNumber, ids.EquipmentNumberSap, ids.IncludesEquipmentNumberSap));

        // The server grants Service permission for this access code.
        Assert.Equal(ErrorCode.Success, api.RequestGetAccessRights(new GetAccessRightsCall { Code = 2222 }, CancellationToken.None, out var rights));
        Assert.Equal(Permission.Service, rights.Permission);

        Assert.Equal(ErrorCode.Success, api.GetValues(new[] { "boiler_status" }, out var status, CancellationToken.None));
        // The status value pairs a number with its text, and the text is expected to be Heating.
        Assert.Equal("Heating", ((IntStringPairValue)status.Single()).Value.Item2);
    }

    [Fact]
    public void ReplyParsers_ReadEveryEntryOfTheDownloadedLists()
    {
        using var standIn = new StandIn();
        var api = standIn.Api;
        var state = standIn.Server.State;

        Assert.Equal(ErrorCode.Success, api.RequestMenuEntryList(CancellationToken.None, out var menu));
        Assert.Equal(state.Menu.Select(x => (x.Caption, x.DisplayType, x.CurrentLevel, x.NextLevel, x.ParamId)),
            menu.Select(x => (x.Caption, x.DisplayType, x.CurrentLevel, x.NextLevel, x.ParamId)));
        // List indices run 1 to 5 in the order the entries arrived.
        Assert.Equal(new ushort[] { 1, 2, 3, 4, 5 }, menu.Select(x => x.ListIndex));

        Assert.Equal(ErrorCode.Success, api.RequestParameterMetaInfoList(CancellationToken.None, out var parameters));
        Assert.Equal((short)70, parameters.Single(x => x.Id == 10).RawValue.Value);
        Assert.Equal(((short)20, (short)90, (short)60), (parameters[0].MinValue, parameters[0].MaxValue, parameters[0].DefaultValue));

        Assert.Equal(ErrorCode.Success, api.RequestCurrentValuesMetaInfoList(CancellationToken.None, out var currentValues));
        Assert.Equal((ushort)1, currentValues.Single().Id);

        Assert.Equal(ErrorCode.Success, api.RequestStringParameterTextsList(CancellationToken.None, out var texts));
        Assert.Equal(new[] { "Off", "Auto", "On" }, texts.Select(x => x.Text));
        Assert.Equal(ErrorCode.Success, api.RequestUnitTextsList(CancellationToken.None, out var units));
        Assert.Equal("°C", units.Single().Text);

        Assert.Equal(ErrorCode.Success, api.RequestErrorsList(CancellationToken.None, out var errors));
        Assert.Equal(((short)101, "Flame failure", new DateTime(2024, 1, 5, 8, 30, 0)), (errors[0].ErrorNr, errors[0].ErrorText, errors[0].ErrorTimeStamp));

        Assert.Equal(ErrorCode.Success, api.RequestHeatingTimesList(CancellationToken.None, out var heatingTimes));
        Assert.Equal(new ushort[] { 0, 1 }, heatingTimes.Select(x => x.Id));
        // Phase 2 of the second entry is enabled from 17:00 to 22:30, held as minutes since
        // midnight.
        Assert.Equal((true, 17 * 60, 22 * 60 + 30), (heatingTimes[1].Phase2.IsEnabled, heatingTimes[1].Phase2.StartTotalMinutes, heatingTimes[1].Phase2.EndTotalMinutes));
        Assert.False(heatingTimes[1].Phase3.IsEnabled);

        // an empty list is one byte
        state.HeatingTimes.Clear();
        Assert.Equal(ErrorCode.Success, api.RequestHeatingTimesList(CancellationToken.None, out heatingTimes));
        Assert.Empty(heatingTimes);
    }

    [Fact]
    public void Scaling_DividesRawParameterValuesAndMultipliesWrittenOnes()
    {
        using var api = new Rs232ProtocolApi(new AnsweringAdapter(), new NoCallbacks(), LtcContext());
        api.SetValueConversionInformation(new[] { new RawValueScalingInformation(10, RawValueScalingInformation.Category.Parameter, 10, 1) });

        // Raw 235 for parameter 10 is divided by its scale and returned as a FloatValue of 23.5.
        var value = api.ConvertRawValue(MenuEntryDisplayType.IntegerParameter, new ParameterValueRaw { Value = 235 }, 10);
        Assert.Equal(23.5, ((FloatValue)value).Value);

        // Writing multiplies back: 41.5 becomes raw 415.
        Assert.True(api.TryConvertToRawParameterValue(10, 41.5f, out var raw));
        Assert.Equal((short)415, raw.Value);
        // Parameter 11 was given no scaling entry, and its conversion is refused.
        Assert.False(api.TryConvertToRawParameterValue(11, 1, out _));
    }

    [Fact]
    public void UniqueIds_RoundTripIdAndDisplayType()
    {
        // The parameter id and the display type both come back from the unique id, and an integer
        // parameter falls in the Parameter category.
        var id = UniqueIdUtil.ToUniqueId(1234, MenuEntryDisplayType.IntegerParameter);
        Assert.Equal((ushort)1234, UniqueIdUtil.FromUniqueId(id, out var type));
        Assert.Equal(MenuEntryDisplayType.IntegerParameter, type);
        Assert.Equal(ValueCategory.Parameter, UniqueIdUtil.GetCategory(id));

        // menus are keyed by their list position, values by their parameter id
        var menu = new MenuListEntryReply { ListIndex = 3, ParamId = 99, DisplayType = MenuEntryDisplayType.SelectionMenu };
        Assert.True(UniqueIdUtil.TryGetFromUniqueId(UniqueIdUtil.GetUniqueId(menu), out _, out var menuId));
        Assert.Equal((ushort)3, menuId);
        // A string that GetUniqueId did not produce is rejected rather than throwing.
        Assert.False(UniqueIdUtil.TryGetFromUniqueId("x1", out _, out _));
    }

    [Fact]
    public void MenuTreeComponentsAndDescriptors_AreBuiltFromTheDownloadedLists()
    {
        using var standIn = new StandIn();
        var api = standIn.Api;
        api.RequestMenuEntryList(CancellationToken.None, out var menu);
        api.RequestParameterMetaInfoList(CancellationToken.None, out var parameters);
        api.RequestCurrentValuesMetaInfoList(CancellationToken.None, out var currentValues);
        api.RequestStringParameterTextsList(CancellationToken.None, out var texts);

        // Parameters and current values are passed keyed by their id, together with the selection
        // texts.
        var tree = new MenuTreeUtil(standIn.Context).GenerateFullMenuTree(menu, BoilerControllerType.Ltc3200,
            parameters.ToDictionary(x => x.Id), currentValues.ToDictionary(x => x.Id), texts, null);
        var boilerMenu = Assert.Single(tree.Children);
        // All entries sit under one boiler menu with four children. Index 1 is the integer
        // setpoint for parameter 10, and index 2 is a selection with the three texts.
        Assert.Equal(4, boilerMenu.Children.Count);

        var descriptors = boilerMenu.Children.Select(x => x.Value.ValueDescriptor).ToList();
        var setpoint = Assert.IsType<IntValueDescriptor>(descriptors[1]);
        Assert.Equal(UniqueIdUtil.ToUniqueId(10, MenuEntryDisplayType.IntegerParameter), setpoint.Id);
        Assert.Equal(ValueCategory.Parameter, setpoint.ValueCategory);
        Assert.Equal(3, Assert.IsType<StringSelectionValueDescriptor>(descriptors[2]).PossibleValues.Count);

        var components = new ComponentUtil(standIn.Context).GetComponentsFromTree(tree, BoilerControllerType.Ltc3200, texts);
        var boiler = components.Single(x => x.Type == ComponentType.BoilerController);
        // The boiler controller component holds the setpoint among its nested values.
        Assert.Contains(boiler.Values.Flatten(), x => x.Id == setpoint.Id);
    }

    /// <summary>An adapter that answers every sent frame with <see cref="Reply"/>.</summary>
    internal sealed class AnsweringAdapter : ICommunicationAdapter
    {
        /// <summary>
        /// Sent back for each frame; while it is null, Send does nothing, as if the controller
        /// stayed silent.
        /// </summary>
        public byte[] Reply { get; set; }

        public event EventHandler<AdapterDataEventArgs> DataReceived;

        public log4net.ILog Logger { get; set; }

        public void Send(IReadOnlyList<byte> data)
        {
            if (Reply != null)
            {
                // Raised inside Send, so the reply is delivered before Send returns.
                DataReceived?.Invoke(this, new AdapterDataEventArgs(Reply));
            }
        }

        /// <summary>
        /// Always reports Unsupported, so a lost link cannot be reopened through this adapter.
        /// </summary>
        public ICommunicationAdapter.ReestablishResult ReestablishConnection() => ICommunicationAdapter.ReestablishResult.Unsupported;

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Ignores each message the controller sends without a request.
    /// </summary>
    internal sealed class NoCallbacks : IBoilerTriggeredMessageCallback
    {
        public void OnParameterUpdateReceived(ParameterChangedReply parameterValue)
        {
        }

        public void OnHeatingTimeUpdateReceived(HeatingTimeListEntryReply parameterValue)
        {
        }

        public void OnErrorLogReceived(ErrorListEntryReply parameterValue)
        {
        }

        public void OnStatusFlagRequestResponse(VisualizationStatusFlagReply response)
        {
        }
    }

    /// <summary>The stand-in controller on a free port with a protocol API connected to it.</summary>
    internal sealed class StandIn : IDisposable
    {
        public StandIn()
        {
            // Server is set by its initializer before the constructor body runs, so it can be
            // started here.
            Port = Server.Start();
            Context = new Context(BoilerControllerType.Ltc3200, null);
            Api = new Rs232ProtocolApi(new EthernetAdapter(System.Net.IPAddress.Loopback, Port, TimeSpan.FromSeconds(2)), new NoCallbacks(), Context);
            // Construction fails unless the version query succeeds; the reported version is stored
            // in the Context that later requests use.
            Assert.Equal(ErrorCode.Success, Api.RequestGetVersionAndSystemTime(CancellationToken.None, out var version));
            Context.ConnectedBoilerVersion = version.Version;
            Context.IsUnitListsSupported = true;
        }

        public LegacyControllerServer Server { get; } = new();
        public int Port { get; }
        public Context Context { get; }
        public Rs232ProtocolApi Api { get; }

        public void Dispose()
        {
            // The API is disposed before the server it talks to.
            Api.Dispose();
            Server.Dispose();
        }
    }
}
