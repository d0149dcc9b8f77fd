using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Facility.Db.Client.Api;

/// <summary>
/// Body of POST v{version}/Content: the base64 content and its <see cref="MetaData"/>.
/// </summary>
public record BodyContent
{
    public BodyContent(string content, MetaData metaData)
    {
        Content = content;
        MetaData = metaData;
    }

    [JsonPropertyName("content")]
    public string Content { get; init; }

    [JsonPropertyName("metaData")]
    public MetaData MetaData { get; init; }
}

/// <summary>
/// Body of the mail endpoints: the base64 attachment, its file name and the legacy client.
/// </summary>
public record AttachmentBodyContent
{
    public AttachmentBodyContent(string content, string filename, LegacyClientInfo clientInfo)
    {
        Content = content;
        Filename = filename;
        ClientInfo = clientInfo;
    }

    [JsonPropertyName("content")]
    public string Content { get; init; }

    [JsonPropertyName("filename")]
    public string Filename { get; init; }

    [JsonPropertyName("clientInfo")]
    public LegacyClientInfo ClientInfo { get; init; }
}

/// <summary>
/// Answer of GET Version: the API version and the versions of the IBN-relevant assemblies by name.
/// </summary>
public record AssemblyVersionsContent
{
    [JsonPropertyName("apiVersion")]
    public string? ApiVersion { get; init; }

    [JsonPropertyName("assemblyVersions")]
    public IDictionary<string, string>? AssemblyVersions { get; init; }
}

/// <summary>
/// A display (KBG/RBG) installed at a facility. No file reads its fields, so it carries none.
/// </summary>
public record DisplayInfo;

/// <summary>
/// The customer (or partner) a content belongs to.
/// </summary>
public record CustomerInfo
{
    [JsonPropertyName("customerId")]
    public string? CustomerId { get; init; }
}
