using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Common.Util;

public static class NetworkUtil
{
    /// <summary>
    /// The address the internet check asks; a run or test on a closed machine points it at this machine.
    /// </summary>
    public static string InternetCheckUrl { get; set; } = "http://www.msftconnecttest.com/";

    /// <summary>
    /// Any HTTP response counts as online, including error status codes, because SendAsync does not
    /// throw on them. Every exception, timeouts included, yields false.
    /// </summary>
    public static async Task<bool> HasInternetConnectionAsync(int timeoutSec = 5)
    {
        try
        {
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(timeoutSec);
            using var request = new HttpRequestMessage(HttpMethod.Head, InternetCheckUrl);
            using ( await httpClient.SendAsync(request))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blocking counterpart of HasInternetConnectionAsync, with the same rules.
    /// </summary>
    public static bool HasInternetConnection(int timeoutSec = 5)
    {
        try
        {
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(timeoutSec);
            using var request = new HttpRequestMessage(HttpMethod.Head, InternetCheckUrl);
            using (httpClient.Send(request))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only IPStatus.Success counts. Unresolvable hosts and exceptions also yield false.
    /// </summary>
    public static async Task<bool> PingAsync(string hostnameOrAddress, int timeoutMs = 5000)
    {
        try
        {
            using var ping = new Ping();
            PingReply reply = await ping.SendPingAsync(hostnameOrAddress, timeoutMs);
            return reply.Status == IPStatus.Success;
        }
        catch
        {
            return false; // Treat ping failures as no network.
        }
    }

    /// <summary>
    /// Determines whether the exception indicates a network issue such as no internet,
    /// no route to host, DNS failure, or connectivity loss.
    /// </summary>
    public static bool IsNetworkException(this Exception ex)
    {
        // TaskCanceledException covers HttpClient timeouts but also matches explicit
        // cancellations.
        return ex is HttpRequestException
               or SocketException
               or WebException
               or System.IO.IOException
               or NetworkInformationException
               or TimeoutException
               or TaskCanceledException;
    }
}
