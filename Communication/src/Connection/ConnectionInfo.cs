using Common;
using Communication.Common.Data;
using Communication.Common.Values;

namespace Communication.Connection;

/// <summary>
/// Snapshot of what identifies one open connection: controller, ids, version and when it was opened.
/// </summary>
public sealed class ConnectionInfo
{
    public long BoilerId { get; init; }

    public long ManufacturerId { get; init; }

    public Common.Data.Version BoilerSoftwareVersion { get; init; }

    public BoilerControllerType ControllerType { get; init; }

    public string ConnectionId { get; init; }

    public string ConnectionString { get; init; }

    public DateTime ConnectedTimestamp { get; init; }

    public Variant<IValueDescriptor, string> BoilerPlantName { get; init; }

    public BoilerTypeInfo BoilerType { get; init; }

    public TimeSpan TimeDifference { get; init; }
}
