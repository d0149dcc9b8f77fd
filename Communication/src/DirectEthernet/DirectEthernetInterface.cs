using System.Net.NetworkInformation;

namespace Communication.DirectEthernet;

/// <summary>
/// A network card a controller can be cabled to directly; it is found again by its physical address.
/// </summary>
public sealed class DirectEthernetInterface
{
    public PhysicalAddress PhysicalAddress { get; set; }

    /// <summary>Shown to the user: the card's name and description.</summary>
    public string Name { get; set; }

    public OperationalStatus OperationalStatus { get; set; }
}
