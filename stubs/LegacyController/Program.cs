// Stand-in for a legacy boiler controller (LTC 3200 family) reached over TCP, as the connection
// dialog's "IP address and port" option does with a real controller's serial-to-Ethernet adapter.
// Usage: dotnet run --project stubs/LegacyController -- --port N   (N = 0 picks a free port)

using LegacyController;

var port = 0;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port")
    {
        port = int.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
    }
}

using var server = new LegacyControllerServer();
var boundPort = server.Start(port);
Console.WriteLine($"Legacy controller stand-in listening on 127.0.0.1:{boundPort} (Ctrl+C to stop)");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
