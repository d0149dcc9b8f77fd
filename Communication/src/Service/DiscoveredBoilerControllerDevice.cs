/*
 * One fully discovered controller. EqualsTarget treats two entries as the same target when IP
 * address and port match, ignoring every other field.
 */
using System.Net;
using Common;
using Communication.Common.Data;

namespace Communication.Service;

public record DiscoveredBoilerControllerDevice(
    BoilerControllerType Type,
    BoilerTypeInfo BoilerInfo,
    IPAddress IpAddress,
    int Port,
    string TargetHost,
    string ManufacturerId,
    string DeviceId)
{
    public bool EqualsTarget(DiscoveredBoilerControllerDevice device)
    {
        if (device is null)
            return false;

        return this.IpAddress.Equals(device.IpAddress)
               && this.Port == device.Port;
    }
}
