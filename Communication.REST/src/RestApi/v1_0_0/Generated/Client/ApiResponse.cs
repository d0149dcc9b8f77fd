using System;
using System.Net;

namespace Communication.REST.RestApi.v1_0_0.Generated.Client
{
    /// <summary>
    /// What the exception factory reads of a response.
    /// </summary>
    internal interface IApiResponse
    {
        /// <summary>0 when no HTTP response arrived (transport failure, timeout).</summary>
        HttpStatusCode StatusCode { get; }

        string RawContent { get; }

        /// <summary>Why no HTTP response arrived.</summary>
        string ErrorText { get; }
    }

    /// <summary>
    /// HTTP status, raw body and the body read as <typeparamref name="T"/> (default on errors).
    /// </summary>
    internal class ApiResponse<T> : IApiResponse
    {
        public ApiResponse(HttpStatusCode statusCode, T data, string rawContent)
        {
            StatusCode = statusCode;
            Data = data;
            RawContent = rawContent;
        }

        public HttpStatusCode StatusCode { get; }

        public T Data { get; }

        public string RawContent { get; }

        public string ErrorText { get; init; }
    }

    /// <summary>
    /// Turns a response into the exception to throw, or null when it is a success.
    /// </summary>
    internal delegate Exception ExceptionFactory(string methodName, IApiResponse response);

    /// <summary>
    /// A failed API call: <see cref="ErrorCode"/> is the HTTP status, 0 when no response arrived.
    /// </summary>
    internal class ApiException : Exception
    {
        public ApiException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public ApiException(int errorCode, string message, object errorContent)
            : base(message)
        {
            ErrorCode = errorCode;
            ErrorContent = errorContent;
        }

        public int ErrorCode { get; }

        public object ErrorContent { get; }
    }
}
