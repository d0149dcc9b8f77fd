// Stand-in for the facility-database (FDB) web service: `dotnet run --project stubs/FacilityDb -- --port N`
// serves it on http://127.0.0.1:N/ until Ctrl+C (port 0 or none: a free port).

using FacilityDb;

int port = 0;
int portIndex = Array.IndexOf(args, "--port");
if (portIndex >= 0 && portIndex + 1 < args.Length)
{
    port = int.Parse(args[portIndex + 1]);
}

using var server = new FacilityDbServer();
server.Start(port);
Console.WriteLine($"Facility database stand-in listening on {server.BaseUrl}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
