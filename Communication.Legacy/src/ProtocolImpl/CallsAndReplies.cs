/*
 * Plain request and reply payloads plus a status flag byte, with no logic of their own.
 * IParsedMessageCallback receives the replies through its matching overloads.
 */
namespace Communication.Legacy.ProtocolImpl;

internal struct BoilerAndSystemConditionReply
{
    public byte SystemState;
    public byte BoilerState;
    public string SystemStateText;
    public string BoilerStateText;
}

internal struct BoilerConfigurationReply
{
    public List<BoilerConfigurationEntry> BoilerConfigurationCodes;
}

internal struct CurrentValuesByIdCall
{
    public IReadOnlyList<(ushort Id, MenuEntryDisplayType DisplayType)> IdsAndTypes;
}

internal struct GetAccessRightsCall
{
    public short Code;
}

internal struct GetAccessRightsReply
{
    public Permission Permission;
}

internal struct GetCountersArrayReply
{
    public List<(byte Id, ushort RawValue)> IdMappings;
}

internal struct SetInternalCounterCall
{
    public SetCounterMode Mode;
    public ushort CounterId;
    public ushort RawValue;
}

internal struct SetInternalCounterReply
{
    public bool WasSuccessful;
}

internal struct VersionAndSystemTimeReply
{
    public Communication.Common.Data.Version Version;
    public DateTime SystemTime;
}

internal struct VisualizationStatusFlagReply
{
    public VisualizationStatusFlag Status;
}

/// <summary>
/// HasErrors and ForcingIsEnabled are separate bits, so a byte of 0x81 reads as both set.
/// ReadoutMode is the same bit, 0x80, as ForcingIsEnabled, so testing either name gives the same
/// result.
/// </summary>
[Flags]
internal enum VisualizationStatusFlag : byte
{
    None = 0x00,
    HasErrors = 0x01,
    ForcingIsEnabled = 0x80,
    ReadoutMode = ForcingIsEnabled
}
