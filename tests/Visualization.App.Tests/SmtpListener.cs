/*
 * Accepts a single SMTP client on a loopback port chosen by the system and answers just enough of
 * the protocol for one mail to be sent. The constructor starts listening and begins the receive at
 * once, so Port can be given to the sender and Received awaited afterwards. Dispose stops the
 * listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Visualization.App.Tests;

/// <summary>
/// A plain SMTP listener on 127.0.0.1 (free port) that takes one mail and keeps its envelope and data.
/// </summary>
internal sealed class SmtpListener : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public SmtpListener()
    {
        _listener.Start();
        Received = ReceiveAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The recipients and the data of the mail.</summary>
    public Task<(List<string> Recipients, string Data)> Received { get; }

    public void Dispose() => _listener.Stop();

    private async Task<(List<string>, string)> ReceiveAsync()
    {
        using var client = await _listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        var recipients = new List<string>();
        var data = new StringBuilder();
        await writer.WriteLineAsync("220 localhost ready");
        for (string line; (line = await reader.ReadLineAsync()) != null;)
        {
            // Only the first word counts; every command not named below, such as MAIL, gets a
            // plain 250 reply.
            string command = line.Split(' ')[0].ToUpperInvariant();
            if (command == "EHLO" || command == "HELO")
            {
                await writer.WriteLineAsync("250 localhost");
            }
            else if (command == "RCPT")
            {
                recipients.Add(line[(line.IndexOf('<') + 1)..line.IndexOf('>')]);
                await writer.WriteLineAsync("250 OK");
            }
            else if (command == "DATA")
            {
                await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                // Data lines are collected until the lone '.' line or the end of the stream; the
                // dot itself is not kept.
                while ((line = await reader.ReadLineAsync()) != null && line != ".")
                {
                    data.AppendLine(line);
                }

                await writer.WriteLineAsync("250 OK");
            }
            else if (command == "QUIT")
            {
                await writer.WriteLineAsync("221 Bye");
                break;
            }
            else
            {
                await writer.WriteLineAsync("250 OK");
            }
        }

        return (recipients, data.ToString());
    }
}
