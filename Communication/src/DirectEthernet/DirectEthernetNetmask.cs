namespace Communication.DirectEthernet;

/// <summary>
/// The subnet mask of a direct connection as its prefix length (CIDR); any length casts to and from the number
/// (an int, as the connections database stores enums).
/// </summary>
public enum DirectEthernetNetmask
{
    A8 = 8,
    B16 = 16,
    C24 = 24
}
