using Common;
using Communication.Common.State;
using Communication.Common.Api.Requests.Components;
using Communication.Legacy.Caching;
using log4net;
using Version = Communication.Common.Data.Version;

namespace Communication.Legacy.State;

/// <summary>
/// What one legacy connection knows about its controller: type and software version, the features
/// that version offers, the connect progress, and the resolved value references. Shared by the
/// client, the protocol API, the message builder and the parser.
/// </summary>
internal sealed class Context : AbstractContext
{
    public Context(BoilerControllerType boilerControllerType, ILog logger) : base(logger)
    {
        BoilerControllerType = boilerControllerType;
    }

    public BoilerControllerType BoilerControllerType { get; }

    /// <summary>
    /// Zero until the version reply has arrived; the LTC builder refuses every other command until
    /// then.
    /// </summary>
    public Version ConnectedBoilerVersion { get; set; } = Version.ZeroVersion;

    public bool IsIdBasedProtocolEnabled { get; set; }

    public bool IsUnitListsSupported { get; set; }

    public bool IsSapEquipmentNumberSupported { get; set; }

    public bool IsSendingManufacturerInsteadBoilerId { get; set; }

    public bool IsHeatingCircuitStatusSupported { get; set; }

    public bool IsHotWaterTankStatusSupported { get; set; }

    public bool IsDigitalManualOperationValuesSupported { get; set; }

    /// <summary>
    /// Read and written under <see cref="SyncRoot"/> while the connect procedure runs.
    /// </summary>
    public InitialConnectStates InitialConnectStatus { get; set; } = InitialConnectStates.Unconnected;

    public object SyncRoot { get; } = new();

    public ValueReferencesCache ValueReferences { get; } = new();

    /// <summary>
    /// Controller time minus PC time, as measured when the time was last set.
    /// </summary>
    public TimeSpan TimeDifference { get; set; }

    public void ResolveValueReferences(IReadOnlyList<Component> components)
    {
        ValueReferences.ResolveValues(this, components);
    }
}

/// <summary>
/// Progress of the initial connect procedure. A parameter update that arrives before it has
/// finished is remembered (StartedReceivedParameterUpdate) and checked once it has.
/// </summary>
internal enum InitialConnectStates
{
    Unconnected,
    Started,
    AfterInitialize,
    StartedReceivedParameterUpdate,
    Finished,
    Stopped
}
