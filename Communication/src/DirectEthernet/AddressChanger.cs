/*
 * SetNewAddress checks the platform and the settings, finds the card by physical address, builds
 * netsh arguments for a static address or DHCP, and runs netsh to its end. Every outcome is
 * returned as a success flag, an exit code and a reason, and is also passed to the optional info
 * or error callback; failures before netsh runs use exit code -1.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;

namespace Communication.DirectEthernet;

/// <summary>
/// Changes the IPv4 address of a network card through the operating system's tool (netsh on Windows).
/// </summary>
public static class AddressChanger
{
    private const int FAILED = -1;

    /// <summary>
    /// Sets the card's address as <paramref name="settings"/> say, or returns it to DHCP when they hold no address.
    /// </summary>
    /// <returns>Whether it worked, the tool's exit code (-1 when it did not run) and the reason.</returns>
    public static (bool, int, string) SetNewAddress(IpSettings settings, Func<string, object> info, Func<string, Exception, object> error)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Fail("Changing a network card's address is only supported on Windows.", null, error);
        }

        if (settings.StartDhcpd)
        {
            return Fail("No DHCP server is available to hand the controller its address.", null, error);
        }

        // A null card or null physical address matches no card, which ends in the not-found
        // failure.
        var nic = NetworkInterface.GetAllNetworkInterfaces()
                                  .FirstOrDefault(n => n.GetPhysicalAddress().Equals(settings.DirectEthernetInterface?.PhysicalAddress));
        if (nic == null)
        {
            return Fail("The network card was not found.", null, error);
        }

        var arguments = new List<string> { "interface", "ipv4", "set", "address", "name=" + nic.Name };
        if (settings.IpAddress == null)
        {
            arguments.Add("source=dhcp");
        }
        else
        {
            arguments.AddRange(new[] { "source=static", "address=" + settings.IpAddress, "mask=" + ToMask((byte)settings.Mask) });
        }

        try
        {
            var startInfo = new ProcessStartInfo("netsh")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            // ArgumentList passes each argument separately, quoting as needed, so a card name with
            // spaces stays one argument.
            arguments.ForEach(startInfo.ArgumentList.Add);
            info?.Invoke("netsh " + string.Join(" ", arguments));

            using var process = Process.Start(startInfo);
            // Standard output is read to its end before WaitForExit, so a full output pipe cannot
            // stall netsh.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                error?.Invoke(output, null);
                return (false, process.ExitCode, output);
            }

            info?.Invoke(output);
            return (true, 0, output);
        }
        catch (Exception e)
        {
            return Fail(e.Message, e, error);
        }
    }

    private static (bool, int, string) Fail(string reason, Exception exception, Func<string, Exception, object> error)
    {
        error?.Invoke(reason, exception);
        return (false, FAILED, reason);
    }

    /// <summary>
    /// Turns a prefix length into a dotted mask: 24 gives 0xFFFFFF00, that is 255.255.255.0. Zero
    /// is handled separately because C# masks a 32-bit shift count to five bits, so a shift by 32
    /// would leave all bits set.
    /// </summary>
    private static string ToMask(byte prefixLength)
    {
        uint mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
        return new IPAddress(new[] { (byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask }).ToString();
    }
}
