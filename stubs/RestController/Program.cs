// Stand-in for a controller with a REST API and WebSocket push channel (the counterpart of Communication.REST).
// Usage: dotnet run --project stubs/RestController -- --port N   (0 or no port: a free one)

using System.Runtime.InteropServices;
using Stubs.RestController;

int port = 0;
int portIndex = Array.IndexOf(args, "--port");
if (portIndex >= 0 && portIndex + 1 < args.Length)
{
    port = int.Parse(args[portIndex + 1]);
}

await using var controller = new RestControllerStub();
await controller.StartAsync(port);
Console.WriteLine($"REST controller stand-in listening on https://127.0.0.1:{controller.Port}/api/v1 (facility {controller.State.FacilityId}). Ctrl+C stops.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
// The web host takes SIGTERM over (it only stops itself), so SIGTERM ends this program as Ctrl+C does.
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => stop.TrySetResult());
await stop.Task;
