/*
 * Serves HTTP on the loopback interface. Start takes the given port, or finds a free one by
 * briefly binding a TcpListener when given 0. A background loop then hands each accepted request
 * to its own pool task. AnswerAsync routes on the method and the first three path segments, and
 * parses POST bodies as JSON. Uploads are kept in a concurrent dictionary keyed by facility, type
 * and content id, and mails are queued. Refusals come back as problem+json, and an exception
 * thrown while answering becomes status 500 with its message.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FacilityDb;

/// <summary>
/// Stand-in for the facility-database (FDB) web service that 007 Facility.Db.Client calls: HTTP on 127.0.0.1 with
/// GET Version, GET v1/ContentExists/{facilityId}/{type}/{contentId}, POST v1/Content, POST v1/Mail/logs,
/// POST v1/Mail/ibn and POST v1/Mail/ibn-request/{customerId}[?facilityId=]. Uploaded contents are kept by facility,
/// type and content id, so ContentExists answers from what was uploaded; mails are kept in <see cref="Mails"/>.
/// Invalid input gets the service's documented statuses: 406 content that is no zip archive (its signature cannot be
/// checked), 409 content already uploaded, 415 a content type other than 0 (IBN zip), 449 missing client info,
/// 400 a malformed request. HEAD/GET "/" answers 200, so an internet check can be pointed here.
/// </summary>
public sealed class FacilityDbServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte[]> _contents = new();
    private Task? _loop;

    /// <summary>A mail the service would forward: endpoint ("logs", "ibn", "ibn-request"), file name or customer id, and client id.</summary>
    public record Mail(string Kind, string Subject, string ClientId);

    public ConcurrentQueue<Mail> Mails { get; } = new();

    public int Port { get; private set; }

    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>Starts listening on the port, or on a free one when it is 0.</summary>
    public void Start(int port = 0)
    {
        Port = port != 0 ? port : GetFreePort();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    public bool HasContent(string facilityId, int type, string contentId) => _contents.ContainsKey(Key(facilityId, type, contentId));

    public void Dispose()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }

        _listener.Close();
        _loop?.Wait(TimeSpan.FromSeconds(5));
    }

    private static int GetFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string Key(string facilityId, int type, string contentId) => $"{facilityId}/{type}/{contentId}";

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            (int status, string? json) = await AnswerAsync(context.Request);
            response.StatusCode = status;
            if (json != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                response.ContentType = status is 200 ? "application/json" : "application/problem+json";
                await response.OutputStream.WriteAsync(body);
            }
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(e.Message));
        }
        finally
        {
            response.Close();
        }
    }

    private async Task<(int Status, string? Json)> AnswerAsync(HttpListenerRequest request)
    {
        string[] path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        string route = request.HttpMethod + " " + string.Join('/', path.Take(3));

        if (path is [""])
        {
            return (200, null);
        }

        if (route == "GET Version")
        {
            return (200, """{"apiVersion":"1","assemblyVersions":{}}""");
        }

        if (route.StartsWith("GET v1/ContentExists/") && path.Length == 5)
        {
            return int.TryParse(path[3], out int type)
                ? (200, HasContent(path[2], type, path[4]) ? "true" : "false")
                : Problem(400, "The content type is no number.");
        }

        if (request.HttpMethod != "POST")
        {
            return Problem(404, "Unknown endpoint.");
        }

        using JsonDocument document = await JsonDocument.ParseAsync(request.InputStream);
        JsonElement body = document.RootElement;
        return route switch
        {
            "POST v1/Content" => PutContent(body),
            "POST v1/Mail/logs" => PutMail("logs", body),
            "POST v1/Mail/ibn" => PutMail("ibn", body),
            "POST v1/Mail/ibn-request" when path.Length == 4 => RequestIbn(path[3], body),
            _ => Problem(404, "Unknown endpoint."),
        };
    }

    private (int, string?) PutContent(JsonElement body)
    {
        byte[]? content = GetBytes(body, "content");
        JsonElement metaData = body.TryGetProperty("metaData", out var m) ? m : default;
        string? contentId = GetString(metaData, "contentId");
        string? facilityId = metaData.ValueKind == JsonValueKind.Object && metaData.TryGetProperty("facilityInfo", out var f)
            ? GetString(f, "facilityId")
            : null;
        if (content == null || string.IsNullOrEmpty(contentId) || string.IsNullOrEmpty(facilityId)
            || !metaData.TryGetProperty("contentType", out var t) || !t.TryGetInt32(out int type))
        {
            return Problem(400, "Content, content id, content type or facility id missing.");
        }

        if (type != 0)
        {
            return Problem(415, "Only IBN zip archives are accepted.");
        }

        if (!IsZipArchive(content))
        {
            return Problem(406, "The signature of the content could not be validated.");
        }

        return _contents.TryAdd(Key(facilityId, type, contentId), content)
            ? (200, null)
            : Problem(409, "The content already exists.");
    }

    private (int, string?) PutMail(string kind, JsonElement body)
    {
        string? filename = GetString(body, "filename");
        if (GetBytes(body, "content") is not { Length: > 0 } || string.IsNullOrEmpty(filename))
        {
            return Problem(400, "Content or file name missing.");
        }

        string? clientId = body.TryGetProperty("clientInfo", out var client) ? GetString(client, "id") : null;
        return SendMail(kind, filename, clientId);
    }

    private (int, string?) RequestIbn(string customerId, JsonElement body)
    {
        return SendMail("ibn-request", customerId, GetString(body, "id"));
    }

    private (int, string?) SendMail(string kind, string subject, string? clientId)
    {
        if (string.IsNullOrEmpty(clientId))
        {
            return Problem(449, "The legacy client information is missing.");
        }

        Mails.Enqueue(new Mail(kind, subject, clientId));
        return (200, null);
    }

    private static bool IsZipArchive(byte[] content)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
            return archive.Entries.Count >= 0;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static byte[]? GetBytes(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String && value.TryGetBytesFromBase64(out byte[]? bytes)
            ? bytes
            : null;
    }

    private static string? GetString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static (int, string?) Problem(int status, string detail)
    {
        return (status, JsonSerializer.Serialize(new { type = "about:blank", title = detail, status, detail }));
    }
}
