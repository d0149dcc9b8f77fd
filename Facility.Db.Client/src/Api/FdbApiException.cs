using System;
using System.Collections.Generic;

namespace Facility.Db.Client.Api;

/// <summary>
/// A response of the FDB API with a status the client does not take as success.
/// </summary>
public class FdbApiException : Exception
{
    public FdbApiException(string message, int statusCode, string? response, IReadOnlyDictionary<string, IEnumerable<string>>? headers, Exception? innerException)
        : base(string.IsNullOrEmpty(response) ? message : message + " Response: " + response, innerException)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>
/// A <see cref="FdbApiException"/> whose response body was read as <typeparamref name="TResult"/>.
/// </summary>
public class FdbApiException<TResult> : FdbApiException
{
    public FdbApiException(string message, int statusCode, string? response, IReadOnlyDictionary<string, IEnumerable<string>>? headers, TResult result, Exception? innerException)
        : base(message, statusCode, response, headers, innerException)
    {
        Result = result;
    }

    public TResult Result { get; }
}

/// <summary>
/// Error body of the FDB API (RFC 7807 problem details).
/// </summary>
public record ProblemDetails
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string? Type { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string? Title { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public int? Status { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("detail")]
    public string? Detail { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("instance")]
    public string? Instance { get; init; }
}
