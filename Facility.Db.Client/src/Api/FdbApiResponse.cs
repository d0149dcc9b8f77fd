using System;
using System.Net;

namespace Facility.Db.Client.Api;

/// <summary>
/// Result of a call to the FDB API: the HTTP status, an optional message and the exception that ended the call.
/// Success means a 2xx status; a response built from a <see cref="FdbApiException"/> carries its status.
/// </summary>
public class FdbApiResponse
{
    public FdbApiResponse(HttpStatusCode statusCode, string? message, Exception? exception)
    {
        StatusCode = statusCode;
        Message = message;
        Exception = exception;
    }

    public FdbApiResponse(FdbApiException exception)
        : this((HttpStatusCode)exception.StatusCode, exception.Message, exception)
    {
    }

    public HttpStatusCode StatusCode { get; }

    public string? Message { get; }

    public Exception? Exception { get; }

    public bool IsSuccess => (int)StatusCode is >= 200 and <= 299;
}

/// <summary>
/// Result of an upload with its <see cref="UploadResultCode"/>. A result code alone means the HTTP calls succeeded.
/// </summary>
public class FdbApiUploadResponse : FdbApiResponse
{
    public FdbApiUploadResponse(HttpStatusCode statusCode, UploadResultCode resultCode, string? message, Exception? exception)
        : base(statusCode, message, exception)
    {
        ResultCode = resultCode;
    }

    public FdbApiUploadResponse(HttpStatusCode statusCode, string? message, Exception? exception)
        : this(statusCode, UploadResultCode.Error, message, exception)
    {
    }

    public FdbApiUploadResponse(UploadResultCode resultCode)
        : this(HttpStatusCode.OK, resultCode, null, null)
    {
    }

    public FdbApiUploadResponse(FdbApiException exception)
        : this((HttpStatusCode)exception.StatusCode, UploadResultCode.Error, exception.Message, exception)
    {
    }

    public UploadResultCode ResultCode { get; }
}

/// <summary>
/// Result of a content-exists query.
/// </summary>
public class FdbApiExistsResponse : FdbApiResponse
{
    public FdbApiExistsResponse(bool exists)
        : base(HttpStatusCode.OK, null, null)
    {
        Exists = exists;
    }

    public FdbApiExistsResponse(FdbApiException exception)
        : base(exception)
    {
    }

    public bool Exists { get; }
}

/// <summary>
/// Result of the version query.
/// </summary>
public class FdbApiAssemblyVersionsResponse : FdbApiResponse
{
    public FdbApiAssemblyVersionsResponse(AssemblyVersionsContent content)
        : base(HttpStatusCode.OK, null, null)
    {
        Content = content;
    }

    public FdbApiAssemblyVersionsResponse(FdbApiException exception)
        : base(exception)
    {
    }

    public AssemblyVersionsContent? Content { get; }
}
