/*
 * Sends the facility database's HTTP calls and turns each reply into a return value or an
 * FdbApiException. Every public async method checks its required arguments, builds a URL from
 * BaseUrl plus escaped path segments, serializes any body to JSON and sends it through the
 * instance's shared HttpClient. PrepareRequest runs once before and once after the URI is set, so
 * the single-argument PrepareRequest can attach the bearer token. The response headers are
 * gathered, and the status code then decides whether to return, to deserialize a result through
 * ReadObjectResponseAsync, or to throw with the status, body text and headers. Higher-level
 * methods such as PutContentAsync catch these exceptions and map their status codes to response
 * objects.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;

namespace Facility.Db.Client.Api
{
    #pragma warning disable 108 // Disable "CS0108 '{derivedDto}.ToJson()' hides inherited member '{dtoBase}.ToJson()'. Use the new keyword if hiding was intended."
    #pragma warning disable 114 // Disable "CS0114 '{derivedDto}.RaisePropertyChanged(String)' hides inherited member 'dtoBase.RaisePropertyChanged(String)'. To make the current member override that implementation, add the override keyword. Otherwise add the new keyword."
    #pragma warning disable 472 // Disable "CS0472 The result of the expression is always 'false' since a value of type 'Int32' is never equal to 'null' of type 'Int32?'
    #pragma warning disable 1573 // Disable "CS1573: Parameter '...' has no matching param tag in the XML comment for ...
    #pragma warning disable 1591 // Disable "CS1591 Missing XML comment for publicly visible type or member ..."

    /// <summary>
    /// Client for the FDB API.
    /// </summary>
    internal partial class FdbApiClient : IFdbApiClient
    {
        /// <summary>
        /// Holds the base URL after the BaseUrl setter has normalized it, so every request path can
        /// be appended directly without adding a separator.
        /// </summary>
        private string _baseUrl;
        private HttpClient _httpClient;
        /// <summary>
        /// An instance-level serializer override; while it is null, JsonSerializerSettings falls
        /// back to the shared options in _settings.
        /// </summary>
        private JsonSerializerOptions _instanceSettings;

        /// <summary>
        /// The shared default options are created on first use and then reused by every client
        /// instance. isThreadSafe: true means concurrent first calls still produce only one options
        /// object.
        /// </summary>
        private static Lazy<JsonSerializerOptions> _settings = new Lazy<JsonSerializerOptions>(CreateSerializerSettings, isThreadSafe: true);

        /// <summary>
        /// The other constructors chain here with backend.BaseUrl and an HttpClient from
        /// CreateHttpClient. The instance then owns that client until Dispose.
        /// </summary>
        public FdbApiClient(string baseUrl, HttpClient httpClient)
        {
            // The value goes through the property rather than the field so the trailing-slash rule
            // also applies to the constructor argument.
            BaseUrl = baseUrl;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns plain System.Text.Json options. Property names therefore match case-sensitively
        /// and are written as declared, unless the model types carry their own attributes.
        /// </summary>
        private static JsonSerializerOptions CreateSerializerSettings()
        {
            return new JsonSerializerOptions();
        }

        public string BaseUrl {
            get { return _baseUrl; }
            // Appends one slash when one is missing. For example, "api" becomes "api/" and "api/"
            // stays unchanged, so appending "v1/Content" gives "api/v1/Content". Null and empty
            // values are stored as they are.
            set {
                _baseUrl = value;
                if (!string.IsNullOrEmpty(_baseUrl) && !_baseUrl.EndsWith("/"))
                    _baseUrl += "/";
            }
        }

        public JsonSerializerOptions JsonSerializerSettings { 
            // Every serialize and deserialize call reads this property, so setting an instance
            // override would change all requests made by this client.
            get { return _instanceSettings ?? _settings.Value; }
        }

        /// <summary>
        /// Both overloads ignore the client and the URL and forward only the request. The
        /// authentication logic is therefore written once, in the single-argument PrepareRequest.
        /// </summary>
        private void PrepareRequest(HttpClient client, HttpRequestMessage request, string url)
        {
            PrepareRequest(request);
        }

        /// <summary>
        /// This overload runs while the URL is still a StringBuilder, before RequestUri is
        /// assigned.
        /// </summary>
        private void PrepareRequest(HttpClient client, HttpRequestMessage request, StringBuilder urlBuilder)
        {
            PrepareRequest(request);
        }

        /// <summary>
        /// Uploads a facility content (IBN-ZIP-Archive or log-data) to the facility database.
        /// </summary>
        /// <returns>The facility content is already known. No further action is necessary.</returns>
        public virtual Task ContentAsync(string version, BodyContent body)
        {
            // Passes CancellationToken.None, so this call can end only by completing, by failing,
            // or when the HttpClient timeout expires.
            return ContentAsync(version, body, System.Threading.CancellationToken.None);
        }

        /// <summary>Uploads a facility content (IBN-ZIP-Archive or log-data) to the facility database.</summary>
        /// <returns>The facility content is already known. No further action is necessary.</returns>
        /// <exception cref="FdbApiException">A server side error occurred.</exception>
        public virtual async Task ContentAsync(string version, BodyContent body, System.Threading.CancellationToken cancellationToken)
        {
            // Only version is checked. A null body is not rejected here, and the serializer writes
            // it as the JSON literal null.
            if (version == null)
                throw new ArgumentNullException("version");

            // The shared client belongs to the instance, not to this call. disposeClient_ is
            // false, so the outer finally leaves the client open for later requests; Dispose
            // releases it.
            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                // Disposing the request at the end of the using block also disposes the
                // ByteArrayContent attached to it.
                using (var request_ = new HttpRequestMessage())
                {
                    // The whole body is serialized into one byte array before sending. For
                    // PutContentAsync, that array holds the Base64 file data, which is about a
                    // third larger than the file itself.
                    var content_ = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerSettings));
                    content_.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    request_.Content = content_;
                    request_.Method = new HttpMethod("POST");

                    var urlBuilder_ = new StringBuilder();
                    if(_baseUrl != null)
                        urlBuilder_.Append(_baseUrl);
                    // With BaseUrl "api/" and version "1", the URL is built as "api/" + "v" + "1"
                    // + "/Content", which gives "api/v1/Content".
                    urlBuilder_.Append("v");
                    // Escaping keeps a version such as "1/2" inside one path segment as "1%2F2",
                    // so it cannot add extra path levels.
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(version, CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/Content");

                    // The first PrepareRequest call sees the request before it has a URI. The
                    // headers set here stay on the request.
                    PrepareRequest(client_, request_, urlBuilder_);

                    var url_ = urlBuilder_.ToString();
                    // RelativeOrAbsolute lets a null or relative BaseUrl still produce a Uri. An
                    // absolute BaseUrl gives a full address.
                    request_.RequestUri = new System.Uri(url_, System.UriKind.RelativeOrAbsolute);

                    // The second call sets the Authorization header again. Assigning the header
                    // replaces the earlier value, so the request is not sent with two
                    // Authorization headers.
                    PrepareRequest(client_, request_, url_);

                    // ResponseHeadersRead returns as soon as the headers arrive. The body is still
                    // unread at this point, which is why the response must be disposed in the
                    // finally below.
                    var response_ = await client_.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    // The flag starts true and nothing clears it, so the finally disposes the
                    // response on every path, whether the method returns or throws.
                    var disposeResponse_ = true;
                    try
                    {
                        // Collects response headers and content headers into one dictionary. Every
                        // exception thrown below carries this dictionary so callers can inspect
                        // the headers.
                        var headers_ = new Dictionary<string, IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            // Content headers are assigned after the response headers, so a name
                            // that appears in both ends up with the content-header value.
                            foreach(var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        // The numeric status is compared directly, so codes outside the
                        // HttpStatusCode enum can still be handled.
                        var status_ = ((int)response_.StatusCode);
                        // Success carries no payload, so the body is never read and the response
                        // is simply disposed.
                        if (status_ == 200)
                        {
                            return;
                        }
                        else
                        if (status_ == 406)
                        {
                            // 406, 409 and 415 all expect a ProblemDetails body. If the body is
                            // not valid JSON for that type, ReadObjectResponseAsync throws
                            // instead, but its exception keeps the same status code.
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            // Reaching this check means the JSON parsed to null, for example a
                            // body that is just null. The plain exception still carries the
                            // status, so callers that branch on StatusCode behave the same way.
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            // The typed exception exposes the parsed ProblemDetails.
                            // PutContentAsync maps 406 to UploadResultCode.InvalidSignature.
                            throw new FdbApiException<ProblemDetails>("Not Acceptable", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        if (status_ == 409)
                        {
                            // PutContentAsync turns 409 into UploadResultCode.AlreadyExists
                            // instead of treating it as a failure.
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            throw new FdbApiException<ProblemDetails>("Conflict", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        if (status_ == 415)
                        {
                            // PutContentAsync maps 415 to UploadResultCode.UnsupportedType.
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            throw new FdbApiException<ProblemDetails>("Unsupported Media Type", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        if (status_ == 500)
                        {
                            // For 500, the raw body text is kept without any parsing. A missing
                            // body becomes an empty string here, whereas the fallback branch below
                            // uses null.
                            var responseText_ = ( response_.Content == null ) ? string.Empty : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("Internal Server Error", status_, responseText_, headers_, null);
                        }
                        else
                        {
                            // Every other status, including redirects and 404, lands here. The
                            // status number is placed in the message, so 418 would read "... not
                            // expected (418).".
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        // Disposal happens after any exception has been created, so the body text
                        // and headers have already been copied into the exception.
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                // Because disposeClient_ stays false, this finally does nothing to the shared
                // client.
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Checks whether a facility content (IBN-ZIP-Archive or log-data) already exists in the facility database.
        /// </summary>
        /// <returns>True if the content is already known and the client should not upload the file.</returns>
        public virtual Task<bool> ContentExistsAsync(string facilityId, ContentTypeEnum type, string contentId, string version)
        {
            // Like the other short overloads, this one only supplies CancellationToken.None to the
            // full method.
            return ContentExistsAsync(facilityId, type, contentId, version, System.Threading.CancellationToken.None);
        }

        /// <summary>Checks whether a facility content (IBN-ZIP-Archive or log-data) already exists in the facility database.</summary>
        /// <returns>True if the content is already known and the client should not upload the file.</returns>
        /// <exception cref="FdbApiException">A server side error occurred.</exception>
        public virtual async Task<bool> ContentExistsAsync(string facilityId, ContentTypeEnum type, string contentId, string version, System.Threading.CancellationToken cancellationToken)
        {
            // facilityId, contentId and version are all path segments and must be non-null. type
            // is an enum value, so it needs no null check.
            if (facilityId == null)
                throw new ArgumentNullException("facilityId");

            if (contentId == null)
                throw new ArgumentNullException("contentId");

            if (version == null)
                throw new ArgumentNullException("version");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new HttpRequestMessage())
                {
                    request_.Method = new HttpMethod("GET");
                    // Asks for JSON, because the 200 reply is deserialized as a JSON boolean.
                    request_.Headers.Accept.Add(System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));

                    var urlBuilder_ = new StringBuilder();
                    if(_baseUrl != null)
                        urlBuilder_.Append(_baseUrl);
                    // With version "1", facility "F 1", content "abc" and a type that converts to
                    // "0", the path becomes "v1/ContentExists/F%201/0/abc".
                    urlBuilder_.Append("v");
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(version, CultureInfo.InvariantCulture)));
                    urlBuilder_.Append("/ContentExists/");
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(facilityId, CultureInfo.InvariantCulture)));
                    urlBuilder_.Append('/');
                    // The enum goes through ConvertToString, so the segment is the member's
                    // EnumMember value if it has one, and otherwise its underlying number.
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(type, CultureInfo.InvariantCulture)));
                    urlBuilder_.Append('/');
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(contentId, CultureInfo.InvariantCulture)));

                    // No body is attached here. Only the authentication header and the URL matter
                    // for this GET.
                    PrepareRequest(client_, request_, urlBuilder_);

                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new System.Uri(url_, System.UriKind.RelativeOrAbsolute);

                    PrepareRequest(client_, request_, url_);

                    var response_ = await client_.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new Dictionary<string, IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach(var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        var status_ = ((int)response_.StatusCode);
                        if (status_ == 200)
                        {
                            // The body must be a JSON true or false. A different JSON value raises
                            // an FdbApiException that holds the deserialization error.
                            var objectResponse_ = await ReadObjectResponseAsync<bool>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (objectResponse_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            // GetContentExistsAsync wraps this value in an FdbApiExistsResponse.
                            // PutContentAsync then skips the upload when the value is true.
                            return objectResponse_.Object;
                        }
                        else
                        {
                            // This endpoint defines no error codes, so every non-200 status,
                            // including 404, becomes an FdbApiException. The thrown exception
                            // keeps the status and the body text.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Uploads a legacy error log file.
        /// </summary>
        /// <returns>Upload was successful.</returns>
        public virtual Task LogsAsync(string version, AttachmentBodyContent body)
        {
            // Sends the body to the same version prefix as ContentAsync, but under the Mail path.
            return LogsAsync(version, body, System.Threading.CancellationToken.None);
        }

        /// <summary>Uploads a legacy error log file.</summary>
        /// <returns>Upload was successful.</returns>
        /// <exception cref="FdbApiException">A server side error occurred.</exception>
        public virtual async Task LogsAsync(string version, AttachmentBodyContent body, System.Threading.CancellationToken cancellationToken)
        {
            if (version == null)
                throw new ArgumentNullException("version");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new HttpRequestMessage())
                {
                    // The body is an AttachmentBodyContent built by BuildLegacyAttachment, which
                    // carries the Base64 file, the bare file name and the legacy client info.
                    var content_ = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerSettings));
                    content_.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    request_.Content = content_;
                    request_.Method = new HttpMethod("POST");

                    var urlBuilder_ = new StringBuilder();
                    if(_baseUrl != null)
                        urlBuilder_.Append(_baseUrl);
                    urlBuilder_.Append("v");
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(version, CultureInfo.InvariantCulture)));
                    // With version "1", the request goes to "v1/Mail/logs".
                    urlBuilder_.Append("/Mail/logs");

                    PrepareRequest(client_, request_, urlBuilder_);

                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new System.Uri(url_, System.UriKind.RelativeOrAbsolute);

                    PrepareRequest(client_, request_, url_);

                    var response_ = await client_.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new Dictionary<string, IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach(var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        var status_ = ((int)response_.StatusCode);
                        if (status_ == 200)
                        {
                            return;
                        }
                        else
                        if (status_ == 449)
                        {
                            // HandleCommonFdbUploadErrors treats 449 as missing legacy client
                            // information and returns an Error response instead of rethrowing.
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            throw new FdbApiException<ProblemDetails>("Client Error", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        if (status_ == 500)
                        {
                            // 500 is not mapped by HandleCommonFdbUploadErrors, so it reaches the
                            // generic error path in the caller, with its text logged there.
                            var responseText_ = ( response_.Content == null ) ? string.Empty : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("Internal Server Error", status_, responseText_, headers_, null);
                        }
                        else
                        if (status_ == 550)
                        {
                            // HandleCommonFdbUploadErrors treats 550 as a failure of the API's
                            // internal mail forwarding.
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            throw new FdbApiException<ProblemDetails>("Server Error", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        {
                            // Statuses that have no branch of their own fall through here. Even
                            // 201 or 204 count as failures, because only 200 is success.
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Uploads a legacy result file.
        /// </summary>
        /// <returns>Upload was successful.</returns>
        public virtual Task IbnAsync(string version, AttachmentBodyContent body)
        {
            // Works like LogsAsync, but targets the ibn mail path. The status handling is the
            // same.
            return IbnAsync(version, body, System.Threading.CancellationToken.None);
        }

        /// <summary>Uploads a legacy result file.</summary>
        /// <returns>Upload was successful.</returns>
        /// <exception cref="FdbApiException">A server side error occurred.</exception>
        public virtual async Task IbnAsync(string version, AttachmentBodyContent body, System.Threading.CancellationToken cancellationToken)
        {
            if (version == null)
                throw new ArgumentNullException("version");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new HttpRequestMessage())
                {
                    var content_ = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerSettings));
                    content_.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    request_.Content = content_;
                    request_.Method = new HttpMethod("POST");

                    var urlBuilder_ = new StringBuilder();
                    if(_baseUrl != null)
                        urlBuilder_.Append(_baseUrl);
                    urlBuilder_.Append("v");
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(version, CultureInfo.InvariantCulture)));
                    // With version "1", the request goes to "v1/Mail/ibn".
                    urlBuilder_.Append("/Mail/ibn");

                    PrepareRequest(client_, request_, urlBuilder_);

                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new System.Uri(url_, System.UriKind.RelativeOrAbsolute);

                    PrepareRequest(client_, request_, url_);

                    var response_ = await client_.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new Dictionary<string, IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach(var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        var status_ = ((int)response_.StatusCode);
                        if (status_ == 200)
                        {
                            return;
                        }
                        else
                        if (status_ == 449)
                        {
                            // The 449 and 550 branches here mirror LogsAsync, so
                            // HandleCommonFdbUploadErrors can serve both callers.
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            throw new FdbApiException<ProblemDetails>("Client Error", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        if (status_ == 500)
                        {
                            var responseText_ = ( response_.Content == null ) ? string.Empty : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("Internal Server Error", status_, responseText_, headers_, null);
                        }
                        else
                        if (status_ == 550)
                        {
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            throw new FdbApiException<ProblemDetails>("Server Error", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        {
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Retrieves the latest IBN for the given customer and facility.
        /// </summary>
        /// <returns>Retrieval request was accepted. If an IBN is available, it will be mailed to the customer.</returns>
        public virtual Task IbnRequestAsync(string customerId, string facilityId, string version, LegacyClientInfo body)
        {
            return IbnRequestAsync(customerId, facilityId, version, body, System.Threading.CancellationToken.None);
        }

        /// <summary>Retrieves the latest IBN for the given customer and facility.</summary>
        /// <returns>Retrieval request was accepted. If an IBN is available, it will be mailed to the customer.</returns>
        /// <exception cref="FdbApiException">A server side error occurred.</exception>
        public virtual async Task IbnRequestAsync(string customerId, string facilityId, string version, LegacyClientInfo body, System.Threading.CancellationToken cancellationToken)
        {
            // customerId is a required path segment, while facilityId is optional and becomes a
            // query parameter only when present. body is posted as sent, and
            // RequestLastLegacyIbnAsync passes the stored legacy client info.
            if (customerId == null)
                throw new ArgumentNullException("customerId");

            if (version == null)
                throw new ArgumentNullException("version");

            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new HttpRequestMessage())
                {
                    var content_ = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerSettings));
                    content_.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                    request_.Content = content_;
                    request_.Method = new HttpMethod("POST");

                    var urlBuilder_ = new StringBuilder();
                    if(_baseUrl != null)
                        urlBuilder_.Append(_baseUrl);
                    urlBuilder_.Append("v");
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(version, CultureInfo.InvariantCulture)));
                    // The customer ID becomes the last path segment, after "v1/Mail/ibn-request/".
                    urlBuilder_.Append("/Mail/ibn-request/");
                    urlBuilder_.Append(System.Uri.EscapeDataString(ConvertToString(customerId, CultureInfo.InvariantCulture)));
                    // The question mark is always appended. The trim below removes it again when
                    // no parameter follows.
                    urlBuilder_.Append("?");
                    if (facilityId != null)
                    {
                        // Each parameter ends with '&', so one trailing separator is always left
                        // over for the trim to remove.
                        urlBuilder_.Append(System.Uri.EscapeDataString("facilityId")).Append('=').Append(System.Uri.EscapeDataString(ConvertToString(facilityId, CultureInfo.InvariantCulture))).Append('&');
                    }
                    // Removes the last character. With facility "F1" the URL ends
                    // "C42?facilityId=F1" once the final '&' is dropped. Without a facility it
                    // ends "C42", because the lone '?' is dropped.
                    urlBuilder_.Length--;

                    PrepareRequest(client_, request_, urlBuilder_);

                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new System.Uri(url_, System.UriKind.RelativeOrAbsolute);

                    PrepareRequest(client_, request_, url_);

                    var response_ = await client_.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new Dictionary<string, IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach(var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        var status_ = ((int)response_.StatusCode);
                        if (status_ == 200)
                        {
                            // A 200 reply only means the request was accepted. Any IBN result is
                            // delivered by mail, not in this response.
                            return;
                        }
                        else
                        if (status_ == 449)
                        {
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            throw new FdbApiException<ProblemDetails>("Client Error", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        if (status_ == 500)
                        {
                            var responseText_ = ( response_.Content == null ) ? string.Empty : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("Internal Server Error", status_, responseText_, headers_, null);
                        }
                        else
                        if (status_ == 550)
                        {
                            var result_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (result_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, result_.Text, headers_, null);
                            }
                            throw new FdbApiException<ProblemDetails>("Server Error", status_, result_.Text, headers_, result_.Object, null);
                        }
                        else
                        {
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// Fetches the version of this API and the versions of all IBN-relevant assemblies.
        /// </summary>
        /// <returns>Version information.</returns>
        public virtual Task<AssemblyVersionsContent> VersionAsync()
        {
            // GetVersionsAsync calls this overload's cancellable counterpart and wraps any
            // FdbApiException instead of letting it propagate.
            return VersionAsync(System.Threading.CancellationToken.None);
        }

        /// <summary>Fetches the version of this API and the versions of all IBN-relevant assemblies.</summary>
        /// <returns>Version information.</returns>
        /// <exception cref="FdbApiException">A server side error occurred.</exception>
        public virtual async Task<AssemblyVersionsContent> VersionAsync(System.Threading.CancellationToken cancellationToken)
        {
            var client_ = _httpClient;
            var disposeClient_ = false;
            try
            {
                using (var request_ = new HttpRequestMessage())
                {
                    request_.Method = new HttpMethod("GET");
                    request_.Headers.Accept.Add(System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));

                    var urlBuilder_ = new StringBuilder();
                    if(_baseUrl != null)
                        urlBuilder_.Append(_baseUrl);
                    // This path has no "v{version}" prefix, so the request goes straight to
                    // BaseUrl + "Version".
                    urlBuilder_.Append("Version");

                    PrepareRequest(client_, request_, urlBuilder_);

                    var url_ = urlBuilder_.ToString();
                    request_.RequestUri = new System.Uri(url_, System.UriKind.RelativeOrAbsolute);

                    PrepareRequest(client_, request_, url_);

                    var response_ = await client_.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    var disposeResponse_ = true;
                    try
                    {
                        var headers_ = new Dictionary<string, IEnumerable<string>>();
                        foreach (var item_ in response_.Headers)
                            headers_[item_.Key] = item_.Value;
                        if (response_.Content != null && response_.Content.Headers != null)
                        {
                            foreach(var item_ in response_.Content.Headers)
                                headers_[item_.Key] = item_.Value;
                        }
                        var status_ = ((int)response_.StatusCode);
                        if (status_ == 200)
                        {
                            // If the JSON does not fit AssemblyVersionsContent,
                            // ReadObjectResponseAsync throws an FdbApiException that includes the
                            // status code.
                            var objectResponse_ = await ReadObjectResponseAsync<AssemblyVersionsContent>(response_, headers_, cancellationToken).ConfigureAwait(false);
                            if (objectResponse_.Object == null)
                            {
                                throw new FdbApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
                            }
                            return objectResponse_.Object;
                        }
                        else
                        {
                            var responseText_ = ( response_.Content == null ) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false); 
                            throw new FdbApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
                        }
                    }
                    finally
                    {
                        if (disposeResponse_)
                            response_.Dispose();
                    }
                }
            }
            finally
            {
                if (disposeClient_)
                    client_.Dispose();
            }
        }

        /// <summary>
        /// A thin wrapper that passes the cancellation token through to the body read, so
        /// cancellation also covers the read after the headers have arrived.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Task<string> ReadAsStringAsync(HttpContent content, System.Threading.CancellationToken cancellationToken)
        {
            return content.ReadAsStringAsync(cancellationToken);
        }

        /// <summary>
        /// The stream is disposed by the caller's using block in ReadObjectResponseAsync.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Task<Stream> ReadAsStreamAsync(HttpContent content, System.Threading.CancellationToken cancellationToken)
        {
            return content.ReadAsStreamAsync(cancellationToken);
        }

        /// <summary>
        /// Defaults to false, which selects the streaming path. Setting it to true buffers the body
        /// as text, so the raw JSON appears in exceptions and in ObjectResponseResult.Text.
        /// </summary>
        public bool ReadResponseAsString { get; set; }

        /// <summary>
        /// Pairs the deserialized value with the raw body text. The error branches use Text as the
        /// exception's response text, and it is empty whenever the body was streamed.
        /// </summary>
        protected struct ObjectResponseResult<T>
        {
            public ObjectResponseResult(T responseObject, string responseText)
            {
                this.Object = responseObject;
                this.Text = responseText;
            }

            public T Object { get; }

            public string Text { get; }
        }

        /// <summary>
        /// Chooses between buffering and streaming based on ReadResponseAsString. In both modes a
        /// JsonException becomes an FdbApiException carrying the status, headers and original
        /// exception. Other failures, such as I/O or cancellation, propagate unchanged.
        /// </summary>
        protected virtual async Task<ObjectResponseResult<T>> ReadObjectResponseAsync<T>(HttpResponseMessage response, IReadOnlyDictionary<string, IEnumerable<string>> headers, System.Threading.CancellationToken cancellationToken)
        {
            // A missing response or body gives default(T) with empty text. For reference types
            // that is null, which the callers then reject as an unexpected null.
            if (response == null || response.Content == null)
            {
                return new ObjectResponseResult<T>(default(T), string.Empty);
            }

            // The text path reads the whole body into memory first, so the same string can be both
            // parsed and reported.
            if (ReadResponseAsString)
            {
                var responseText = await ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
                try
                {
                    // If the body is the literal null, deserializing a reference type returns null
                    // here without throwing. The caller's null check handles that case.
                    var typedBody = JsonSerializer.Deserialize<T>(responseText, JsonSerializerSettings);
                    return new ObjectResponseResult<T>(typedBody, responseText);
                }
                catch (JsonException exception)
                {
                    // The message names the target type, for example "...as
                    // Facility.Db.Client.Api.ProblemDetails.", so callers can see which model
                    // failed to parse.
                    var message = "Could not deserialize the response body string as " + typeof(T).FullName + ".";
                    throw new FdbApiException(message, (int)response.StatusCode, responseText, headers, exception);
                }
            }
            else
            {
                try
                {
                    // The streaming path parses directly from the network stream without building
                    // a string, so no raw text is available afterwards.
                    using (var responseStream = await ReadAsStreamAsync(response.Content, cancellationToken).ConfigureAwait(false))
                    {
                        var typedBody = await JsonSerializer.DeserializeAsync<T>(responseStream, JsonSerializerSettings, cancellationToken).ConfigureAwait(false);
                        // Text is empty in this mode. Error branches that rely on result_.Text
                        // will therefore pass an empty response text.
                        return new ObjectResponseResult<T>(typedBody, string.Empty);
                    }
                }
                catch (JsonException exception)
                {
                    var message = "Could not deserialize the response body stream as " + typeof(T).FullName + ".";
                    // The body was consumed while streaming and cannot be reread, so the exception
                    // carries an empty response text.
                    throw new FdbApiException(message, (int)response.StatusCode, string.Empty, headers, exception);
                }
            }
        }

        /// <summary>
        /// Converts path and query values to text. The callers pass the invariant culture, so a
        /// number formats the same way on every machine, for example 1.5 and not 1,5.
        /// </summary>
        private string ConvertToString(object value, CultureInfo cultureInfo)
        {
            // A null value becomes an empty string rather than throwing. In the URLs above, that
            // would leave an empty path segment.
            if (value == null)
            {
                return "";
            }

            // Enum.GetName returns null for a value that is not a defined member, such as a cast
            // from 99. Such a value skips this block and reaches the general Convert.ToString at
            // the end.
            if (value is Enum)
            {
                var name = Enum.GetName(value.GetType(), value);
                if (name != null)
                {
                    var field = IntrospectionExtensions.GetTypeInfo(value.GetType()).GetDeclaredField(name);
                    if (field != null)
                    {
                        // A member's EnumMember attribute takes priority over both its member name
                        // and its number.
                        var attribute = CustomAttributeExtensions.GetCustomAttribute(field, typeof(EnumMemberAttribute))
                            as EnumMemberAttribute;
                        if (attribute != null)
                        {
                            // An EnumMember attribute whose Value is unset falls back to the
                            // member name, for example "_0".
                            return attribute.Value != null ? attribute.Value : name;
                        }
                    }

                    // A member without the attribute converts through its underlying integral
                    // type, so a member backed by 2 becomes "2".
                    var converted = Convert.ToString(Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), cultureInfo));
                    return converted == null ? string.Empty : converted;
                }
            }
            else if (value is bool b_)
            {
                // Convert.ToString gives "True" or "False", and lowering the case turns these into
                // "true" and "false".
                return Convert.ToString(b_, cultureInfo).ToLowerInvariant();
            }
            else if (value is byte[] bytes_)
            {
                // A byte array becomes a single Base64 string instead of being treated as an array
                // of numbers.
                return Convert.ToBase64String(bytes_);
            }
            else if (value is string[] strings_)
            {
                // String arrays are joined with commas without converting each element. A null
                // element becomes an empty entry, so {"a", null} gives "a,".
                return string.Join(",", strings_);
            }
            else if (value.GetType().IsArray)
            {
                // Any other array has each element converted recursively, so an int array {1, 2}
                // becomes "1,2" and nested enums follow the enum rules above.
                var array = (Array)value;
                var valueArray = new string[array.Length];
                for (var i_ = 0; i_ < array.Length; i_++)
                {
                    valueArray[i_] = ConvertToString(array.GetValue(i_), cultureInfo);
                }
                return string.Join(",", valueArray);
            }

            // All remaining types use their culture-aware ToString. A null result becomes an empty
            // string, so the method does not return null.
            var result = Convert.ToString(value, cultureInfo);
            return result == null ? "" : result;
        }
    }
    
}
