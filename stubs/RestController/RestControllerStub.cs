/*
 * Each login issues a fresh unsigned token (alg none, empty signature part), and only the most
 * recent one passes Authorized, so earlier tokens stop working. Changes from State are sent to
 * every open WebSocket, one send at a time per socket through that socket's own semaphore. Text a
 * client sends on the socket is read and dropped.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Stubs.RestController;

/// <summary>
/// Stands in for a controller with a REST API (HTTPS, JSON under /api/v1) and a WebSocket push
/// channel, as Communication.REST talks to it: versions, device id, pairing, login (JWT and WebSocket port),
/// date/time, ModelApi messages. It serves on 127.0.0.1 with a self-signed certificate made at
/// start; the WebSocket is served on the same port. Answers come from <see cref="State"/>.
/// </summary>
public sealed class RestControllerStub : IAsyncDisposable
{
    private readonly ConcurrentDictionary<System.Net.WebSockets.WebSocket, SemaphoreSlim> _webSockets = new();
    private readonly ConcurrentDictionary<string, bool> _apiKeys = new();
    private WebApplication _app;
    private string _bearerToken;

    public RestControllerStub(ControllerState state = null)
    {
        State = state ?? new ControllerState();
        State.OnValueChanged += Push;
    }

    public ControllerState State { get; }

    public int Port { get; private set; }

    /// <summary>The certificate the server presents, made at start.</summary>
    public X509Certificate2 Certificate { get; private set; }

    /// <summary>API keys issued by pairing (login accepts only these).</summary>
    public IReadOnlyCollection<string> ApiKeys => _apiKeys.Keys.ToList();

    public async Task StartAsync(int port = 0)
    {
        Certificate = CreateCertificate();

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(Certificate)));

        _app = builder.Build();
        _app.UseWebSockets();
        MapEndpoints(_app);

        await _app.StartAsync();
        string address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Port = new Uri(address).Port;
    }

    /// <summary>Aborts every WebSocket connection, as a network loss would.</summary>
    public void DropWebSockets()
    {
        foreach (System.Net.WebSockets.WebSocket socket in _webSockets.Keys)
        {
            socket.Abort();
        }
    }

    public async ValueTask DisposeAsync()
    {
        DropWebSockets();
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    private void MapEndpoints(WebApplication app)
    {
        app.MapGet("/api/v1/versions", () => Json(new JObject
        {
            ["softwareVersion"] = "v1.2.3",
            ["restApiVersion"] = "1.0.0",
            ["modelApiVersion"] = "1.0.0",
            ["uiStructureVersion"] = State.UiStructureVersion
        }));

        app.MapGet("/api/v1/deviceId", () => Json(new JObject { ["deviceId"] = State.DeviceId, ["facilityId"] = State.FacilityId }));

        app.MapPost("/api/v1/startPairing", (string clientAuthentifier, string name) =>
        {
            string key = Guid.NewGuid().ToString();
            _apiKeys[key] = true;
            return Json(new JObject { ["xApiKey"] = key });
        });

        app.MapPost("/api/v1/login", (HttpRequest request) =>
        {
            if (!_apiKeys.ContainsKey(request.Headers["x-api-key"].ToString().Trim()))
            {
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }

            _bearerToken = CreateJwt(Guid.NewGuid().ToString());
            return Json(new JObject { ["bearerToken"] = _bearerToken, ["websocketPort"] = Port });
        });

        app.MapPost("/api/v1/logout", (HttpRequest request) => Authorized(request, () => Json(new JObject())));

        app.MapGet("/api/v1/dateTime", (HttpRequest request) => Authorized(request, () => Json(new JObject { ["dateTime"] = State.Now })));

        app.MapPut("/api/v1/dateTime", async (HttpRequest request) =>
        {
            JObject body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            return Authorized(request, () =>
            {
                State.SetClock(body.Value<DateTime>("dateTime"));
                return Json(new JObject());
            });
        });

        app.MapPost("/api/v1/message", async (HttpRequest request) =>
        {
            JObject body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            return Authorized(request, () => Json(new JObject { ["message"] = State.HandleMessage(body.Value<string>("message")) }));
        });

        app.Map("/", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using System.Net.WebSockets.WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            _webSockets[socket] = new SemaphoreSlim(1);
            try
            {
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                }
            }
            catch (Exception)
            {
                // Aborted or lost.
            }
            finally
            {
                _webSockets.TryRemove(socket, out _);
            }
        });
    }

    private IResult Authorized(HttpRequest request, Func<IResult> answer)
    {
        return request.Headers.Authorization.ToString() == "Bearer " + _bearerToken && _bearerToken != null
            ? answer()
            : Results.StatusCode(StatusCodes.Status401Unauthorized);
    }

    private static IResult Json(JObject json)
    {
        return Results.Text(json.ToString(), "application/json");
    }

    private void Push(string message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        foreach ((System.Net.WebSockets.WebSocket socket, SemaphoreSlim sendLock) in _webSockets)
        {
            _ = Task.Run(async () =>
            {
                await sendLock.WaitAsync();
                try
                {
                    await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception)
                {
                    // The socket went away.
                }
                finally
                {
                    sendLock.Release();
                }
            });
        }
    }

    private static string CreateJwt(string sessionId)
    {
        static string Encode(JObject part) => Convert.ToBase64String(Encoding.UTF8.GetBytes(part.ToString(Newtonsoft.Json.Formatting.None))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        return Encode(new JObject { ["alg"] = "none", ["typ"] = "JWT" }) + "." + Encode(new JObject { ["sessionId"] = sessionId }) + ".";
    }

    private static X509Certificate2 CreateCertificate()
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());

        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
