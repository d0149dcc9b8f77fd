using System.Net;

namespace Communication.DirectEthernet;

/// <summary>
/// The address a card gets for a direct connection; no <see cref="IpAddress"/> returns the card to DHCP.
/// </summary>
public sealed class IpSettings
{
    public DirectEthernetInterface DirectEthernetInterface { get; set; }

    public DirectEthernetNetmask Mask { get; set; }

    /// <summary>The address of this computer on the card.</summary>
    public IPAddress IpAddress { get; set; }

    /// <summary>The address of the controller on the cable.</summary>
    public IPAddress TargetIpAddress { get; set; }

    /// <summary>Whether the controller gets <see cref="TargetIpAddress"/> from a DHCP server on this card.</summary>
    public bool StartDhcpd { get; set; }
}
