/*
 * Mutable entry that the discovery service fills piece by piece from SRV, address and TXT answers
 * until every field is set.
 */
using System.Net;
using Common;

namespace Communication.Service;

internal record DiscoveredDeviceInfo(
    BoilerControllerType ControllerType)
{
    public IPAddress IpAddress { get; set; }
    public int       Port { get; set; }

    public string ManufacturerId { get; set; }
    public string DeviceId       { get; set; }
    public string ProductCode    { get; set; }

    public string Host { get; set; }
}
