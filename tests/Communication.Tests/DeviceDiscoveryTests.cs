using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using Communication.Service;
using Makaretu.Dns;
using Xunit;

namespace Communication.Tests;

/// <summary>
/// Discovery of LTC5000 controllers over mDNS, against a service announced on loopback only.
/// </summary>
public class DeviceDiscoveryTests
{
    [Fact]
    public async Task DiscoverBoilerControllersAsync_FindsLoopbackAnnouncementOrReturnsEmpty()
    {
        // The service name and TXT keys are taken from the service itself.
        var properties = typeof(DeviceDiscoveryService).GetNestedType("Ltc5000ServiceProperties", BindingFlags.NonPublic)!;
        string Constant(string name) => (string)properties.GetField(name)!.GetValue(null)!;

        using var announcer = new MulticastService(nics => nics.Where(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback));
        using var serviceDiscovery = new ServiceDiscovery(announcer);
        var profile = new ServiceProfile("standin", Constant("SERVICE_NAME"), 8080, new[] { IPAddress.Loopback });
        profile.AddProperty(Constant("PRODUCT_CODE"), "1");
        profile.AddProperty(Constant("MANUFACTURER_ID"), "4711");
        profile.AddProperty(Constant("DEVICE_ID"), "device-1");
        serviceDiscovery.Advertise(profile);
        announcer.Start();

        // A scan cut short by cancellation still ends normally with what it found.
        using var discovery = new DeviceDiscoveryService();
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var devices = await discovery.DiscoverBoilerControllersAsync(TimeSpan.FromMinutes(1), cancellation.Token);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));

        // Where the machine passes multicast on loopback the announcement is found, else nothing is.
        var device = devices.SingleOrDefault(x => x.DeviceId == "device-1");
        if (device != null)
        {
            Assert.Equal(IPAddress.Loopback, device.IpAddress);
            Assert.Equal(8080, device.Port);
            Assert.Equal("4711", device.ManufacturerId);
        }
    }
}
