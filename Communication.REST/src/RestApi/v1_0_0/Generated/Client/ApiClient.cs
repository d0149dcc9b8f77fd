/*
 * Carries out the HTTP calls of the generated Api classes. Every blocking and async Get, Post and
 * Put entry point funnels into the private ExecAsync. ExecAsync builds the URI from the trimmed
 * base URL, the path and the escaped query parameters, copies the headers, serializes the body as
 * JSON and reads the reply back into an ApiResponse. Settings come from the passed configuration,
 * or from GlobalConfiguration.Instance when it is null. Between calls the only kept state is the
 * base URL fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Communication.REST.RestApi.v1_0_0.Generated.Client
{
    /// <summary>
    /// Blocking requests of the generated Api classes.
    /// </summary>
    internal interface ISynchronousClient
    {
        ApiResponse<T> Get<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);

        ApiResponse<T> Post<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);

        ApiResponse<T> Put<T>(string path, RequestOptions options, IReadableConfiguration configuration = null);
    }

    /// <summary>
    /// Asynchronous requests of the generated Api classes.
    /// </summary>
    internal interface IAsynchronousClient
    {
        Task<ApiResponse<T>> GetAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);

        Task<ApiResponse<T>> PostAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);

        Task<ApiResponse<T>> PutAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Sends the requests of the generated Api classes over <see cref="HttpClient"/> with JSON bodies.
    /// HTTP error statuses are returned, not thrown (the Api classes map them through their
    /// ExceptionFactory); a transport failure or timeout is returned as status 0 with the reason in
    /// <see cref="ApiResponse{T}.ErrorText"/>. Each request gets its own connection, so the
    /// certificate check of the configuration runs for every request.
    /// </summary>
    internal class ApiClient : ISynchronousClient, IAsynchronousClient
    {
        private readonly string _baseUrl;

        public ApiClient(string basePath)
        {
            _baseUrl = basePath?.TrimEnd('/') ?? string.Empty;
        }

        public ApiResponse<T> Get<T>(string path, RequestOptions options, IReadableConfiguration configuration = null)
        {
            // Blocks the calling thread on the shared async path; with CancellationToken.None only
            // the configured timeout can end a hung call.
            return ExecAsync<T>(HttpMethod.Get, path, options, configuration, CancellationToken.None).GetAwaiter().GetResult();
        }

        public ApiResponse<T> Post<T>(string path, RequestOptions options, IReadableConfiguration configuration = null)
        {
            return ExecAsync<T>(HttpMethod.Post, path, options, configuration, CancellationToken.None).GetAwaiter().GetResult();
        }

        public ApiResponse<T> Put<T>(string path, RequestOptions options, IReadableConfiguration configuration = null)
        {
            return ExecAsync<T>(HttpMethod.Put, path, options, configuration, CancellationToken.None).GetAwaiter().GetResult();
        }

        public Task<ApiResponse<T>> GetAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default)
        {
            return ExecAsync<T>(HttpMethod.Get, path, options, configuration, cancellationToken);
        }

        public Task<ApiResponse<T>> PostAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default)
        {
            return ExecAsync<T>(HttpMethod.Post, path, options, configuration, cancellationToken);
        }

        public Task<ApiResponse<T>> PutAsync<T>(string path, RequestOptions options, IReadableConfiguration configuration = null, CancellationToken cancellationToken = default)
        {
            return ExecAsync<T>(HttpMethod.Put, path, options, configuration, cancellationToken);
        }

        private async Task<ApiResponse<T>> ExecAsync<T>(HttpMethod method, string path, RequestOptions options, IReadableConfiguration configuration, CancellationToken cancellationToken)
        {
            // A null configuration falls back to the process-wide defaults, so Timeout and the
            // certificate callback are read from some instance.
            configuration ??= GlobalConfiguration.Instance;

            using var handler = new HttpClientHandler();
            var certificateCallback = configuration.RemoteCertificateValidationCallback;
            if (certificateCallback != null)
            {
                // Wrapping the configuration's callback makes each TLS handshake of this handler
                // run the configured check, such as certificate pinning; without a callback the
                // handler's default validation applies.
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => certificateCallback(message, certificate, chain, errors);
            }

            // Configuration.Timeout is in milliseconds, so the default 100_000 becomes a
            // 100-second limit on the request.
            using var httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(configuration.Timeout)
            };

            using var request = new HttpRequestMessage(method, BuildUri(path, options));
            string contentType = "application/json";
            foreach (KeyValuePair<string, IList<string>> header in options.HeaderParameters)
            {
                // A Content-Type header belongs on the body content, not the request headers, so
                // it is taken out here and applied below; only its first value counts, and a
                // header with no values keeps application/json.
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = header.Value.FirstOrDefault() ?? contentType;
                    continue;
                }

                // TryAddWithoutValidation skips format checks and ignores a name the request
                // headers refuse.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (options.Data != null)
            {
                // Dates in the body use the configured format, the round-trip "o" when none is
                // set, so a DateTimeDto keeps its full precision and kind.
                var settings = new JsonSerializerSettings { DateFormatString = configuration.DateTimeFormat ?? "o" };
                request.Content = new StringContent(JsonConvert.SerializeObject(options.Data, settings), Encoding.UTF8);
                // Parse throws FormatException on a malformed Content-Type value; this runs before
                // the try below, so that exception reaches the caller.
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            }

            try
            {
                using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                string rawContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                T data = default;
                // Error statuses and empty bodies leave Data at default; the raw text is still
                // returned so the exception factory can put it in its message.
                if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(rawContent))
                {
                    // A success body that is not valid JSON for T throws from here, and the
                    // handlers below do not catch it.
                    data = JsonConvert.DeserializeObject<T>(rawContent);
                }

                return new ApiResponse<T>(response.StatusCode, data, rawContent);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation the caller asked for propagates; a TaskCanceledException without
                // that request is a timeout and falls to the next handler.
                throw;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // A timeout surfaces as TaskCanceledException whose message names "HttpClient.Timeout".
                return new ApiResponse<T>(0, default, null) { ErrorText = e.Message };
            }
        }

        /// <summary>
        /// Each value of each query key becomes its own escaped key=value pair, the first joined
        /// with '?' and the rest with '&amp;'; e.g. clientAuthentifier "a b" and name "x" give
        /// ?clientAuthentifier=a%20b&amp;name=x, and a null value is sent as empty.
        /// </summary>
        private Uri BuildUri(string path, RequestOptions options)
        {
            var builder = new StringBuilder(_baseUrl).Append(path);
            char separator = '?';
            foreach (KeyValuePair<string, IList<string>> parameter in options.QueryParameters)
            {
                foreach (string value in parameter.Value)
                {
                    builder.Append(separator).Append(Uri.EscapeDataString(parameter.Key)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
                    separator = '&';
                }
            }

            // Absolute parsing throws UriFormatException when the combined text is not an absolute
            // URI, before any request is sent.
            return new Uri(builder.ToString(), UriKind.Absolute);
        }
    }
}
