/*
 * Opens a TCP connection to a fixed address or host name and port for the shared stream adapter.
 * Each constructor stores its settings and then opens the link, so a failed connect throws from
 * the constructor. The TcpClient is kept so that CloseLink can dispose it.
 */
using System.Net;
using System.Net.Sockets;

namespace Communication.Medium;

/// <summary>
/// TCP link to a controller given by IP address or host name and port.
/// </summary>
public class EthernetAdapter : AbstractStreamAdapter
{
    private readonly string _host;
    private readonly IPAddress _address;
    private readonly int _port;
    private readonly TimeSpan _timeout;
    private TcpClient _client;

    public EthernetAdapter(IPAddress address, int port, TimeSpan timeout)
    {
        _address = address ?? throw new ArgumentNullException(nameof(address));
        _port = port;
        _timeout = timeout;
        Open();
    }

    public EthernetAdapter(string hostname, int port, TimeSpan timeout)
    {
        _host = string.IsNullOrWhiteSpace(hostname) ? throw new ArgumentNullException(nameof(hostname)) : hostname;
        _port = port;
        _timeout = timeout;
        Open();
    }

    protected override string Name => $"TCP {_address?.ToString() ?? _host}:{_port}";

    protected override Stream OpenStream()
    {
        var client = new TcpClient { NoDelay = true, SendTimeout = (int)_timeout.TotalMilliseconds };
        try
        {
            // The token source cancels the connect once the timeout passes. Until then, the wait
            // blocks the calling thread.
            using var cts = new CancellationTokenSource(_timeout);
            var connect = _address != null
                ? client.ConnectAsync(_address, _port, cts.Token)
                : client.ConnectAsync(_host, _port, cts.Token);
            connect.AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            throw new TimeoutException($"Connecting to {Name} timed out.");
        }
        catch
        {
            client.Dispose();
            throw;
        }

        _client = client;
        return client.GetStream();
    }

    protected override void CloseLink()
    {
        _client?.Dispose();
        _client = null;
    }
}
