// Stand-in for the state of a legacy boiler controller (LTC 3200 family): type and software version,
// configuration codes, ids, a small menu with its parameters, live values and texts, an error log
// and a clock. The protocol server answers every request from this state; writes change it.

using Communication.Legacy.ProtocolImpl;

namespace LegacyController;

/// <summary>
/// One menu line as the controller lists it; shown only while a bit of <paramref name="ConfigCode"/> is set in the
/// configuration code of <paramref name="ConfigGroup"/> (group 0xFF: always).
/// </summary>
internal sealed record MenuEntry(MenuEntryDisplayType DisplayType, short CurrentLevel, short NextLevel, ushort ParamId, ushort InfoId, string Caption, byte ImageId = 0, byte ConfigGroup = 0xFF, uint ConfigCode = 0);

/// <summary>
/// A writable parameter: raw value with its limits.
/// </summary>
internal sealed class Parameter
{
    public ushort Id { get; init; }
    public byte UnitId { get; init; }
    public byte Decimals { get; init; }
    public short Scale { get; init; } = 1;
    public short Value { get; set; }
    public short Min { get; init; }
    public short Max { get; init; }
    public short Default { get; init; }
}

/// <summary>
/// A live (read-only) value with its scaling.
/// </summary>
internal sealed class LiveValue
{
    public ushort Id { get; init; }
    public byte UnitId { get; init; }
    public short Scale { get; init; } = 1;
    public short Value { get; set; }
}

/// <summary>
/// An entry of the error log.
/// </summary>
internal sealed record ErrorEntry(short Number, byte AreaFlags, byte Event, DateTime Time, string Text);

/// <summary>
/// The controller's state. All members are read and written under <see cref="SyncRoot"/>.
/// </summary>
internal sealed class ControllerState
{
    public object SyncRoot { get; } = new();

    /// <summary>Software version, four BCD bytes: 53.04.05.14 offers every LTC 3200 command.</summary>
    public byte[] Version { get; } = { 0x53, 0x04, 0x05, 0x14 };

    public DateTime ReleaseDate { get; } = new(2023, 5, 17);

    /// <summary>Controller clock minus PC clock.</summary>
    public TimeSpan ClockOffset { get; set; } = TimeSpan.FromMinutes(-3);

    public DateTime Now => DateTime.Now + ClockOffset;

    /// <summary>Configuration codes (code, options) by group; group 0 bits 16/17 make an "ERS" boiler.</summary>
    public List<(uint Code, uint Options)> ConfigurationCodes { get; } = new() { (0x0001_0000, 0), (0, 0) };

    public uint CustomerNumber { get; set; } = 4711;
    public uint BoilerNumber { get; set; } = 815;
    /// <summary>Each stand-in is a controller of its own, so stand-ins run side by side never share a cache.</summary>
    public uint EquipmentNumberSap { get; set; } = (uint)Random.Shared.Next(1, 1_000_000);

    public byte TextLanguage { get; set; }
    public byte PanelLanguage { get; set; }

    /// <summary>User code → permission byte; any other code gets 9 (nobody).</summary>
    public Dictionary<short, byte> UserCodes { get; } = new() { [1111] = 1, [2222] = 4 };
    public byte Permission { get; set; }

    public bool IsForcingEnabled { get; set; }
    public ushort PowerState { get; set; } = 1;

    public List<MenuEntry> Menu { get; } = new()
    {
        new(MenuEntryDisplayType.SelectionMenu, 1, 100, 0, 0, "Boiler"),
        new(MenuEntryDisplayType.IntegerReadonly, 100, 0, 1, 1, "Boiler temperature", ConfigGroup: 0, ConfigCode: 0x0001_0000),
        new(MenuEntryDisplayType.IntegerParameter, 100, 0, 10, 2, "Flow setpoint"),
        new(MenuEntryDisplayType.StringListSelectionParameter, 100, 0, 11, 0, "Operation mode", ImageId: 20),
        new(MenuEntryDisplayType.BinaryOutputManipulatable, 100, 0, 5, 0, "Boiler pump"),
    };

    public Dictionary<ushort, Parameter> Parameters { get; } = new()
    {
        [10] = new Parameter { Id = 10, UnitId = 1, Value = 70, Min = 20, Max = 90, Default = 60 },
        [11] = new Parameter { Id = 11, Value = 1, Min = 0, Max = 2, Default = 1 },
    };

    public Dictionary<ushort, LiveValue> LiveValues { get; } = new()
    {
        [1] = new LiveValue { Id = 1, UnitId = 1, Value = 65 },
    };

    /// <summary>Digital outputs: id → (automatic, on).</summary>
    public Dictionary<ushort, (bool Automatic, bool On)> DigitalOutputs { get; } = new() { [5] = (true, true) };

    public List<(ushort ListId, ushort ValueId, string Text)> StringTexts { get; } = new()
    {
        (20, 0, "Off"), (20, 1, "Auto"), (20, 2, "On"),
    };

    public List<(ushort Id, string Text)> InfoTexts { get; } = new()
    {
        (1, "Temperature of the boiler water"), (2, "Flow temperature the boiler controls to"),
    };

    public List<(byte Id, string Text)> UnitTexts { get; } = new() { (1, "°C") };

    /// <summary>
    /// Heating time windows: id → four phases as (start, end) pairs, each hours * 10 + tens of minutes;
    /// above 240 a phase is unused.
    /// </summary>
    public SortedDictionary<ushort, byte[]> HeatingTimes { get; } = new()
    {
        [0] = new byte[] { 60, 220, 241, 241, 241, 241, 241, 241 },
        [1] = new byte[] { 63, 120, 170, 223, 241, 241, 241, 241 },
    };

    /// <summary>Internal counters: (type id, value).</summary>
    public List<(byte TypeId, ushort Value)> Counters { get; } = new() { (1, 123) };

    public List<ErrorEntry> ErrorLog { get; } = new()
    {
        new(101, 0x22, 1, new DateTime(2024, 1, 5, 8, 30, 0), "Flame failure"),
    };

    /// <summary>Errors not yet reported by a "new errors" request.</summary>
    public Queue<ErrorEntry> NewErrors { get; } = new();

    public (byte System, byte Boiler, string Texts) Status { get; set; } = (1, 2, "Operation;Heating");

    /// <summary>Adds an error to the log, to be reported as new.</summary>
    public void RaiseError(short number, string text)
    {
        lock (SyncRoot)
        {
            var entry = new ErrorEntry(number, 0x22, 1, Now, text);
            ErrorLog.Add(entry);
            NewErrors.Enqueue(entry);
        }
    }
}
