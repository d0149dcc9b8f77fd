using System;
using RestSharp;
using Communication.REST.RestApi.v1_0_0.Generated.Client;
using Communication.REST.RestApi.v1_0_0.Generated.Model;

namespace Communication.REST.RestApi.v1_0_0.Generated.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    internal class SystemApi : ISystemApi
    {
        /// <summary>
        /// The initial delegate returns null for every response, which means "no exception". Each
        /// constructor replaces it with the default factory, so this value applies only if a
        /// constructor stops setting the property.
        /// </summary>
        private ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Delegates with a null base path. The merge then decides which base path both clients
        /// receive.
        /// </summary>
        public SystemApi() : this((string)null)
        {
        }

        public SystemApi(string basePath)
        {
            // The configuration passed in is merged over GlobalConfiguration.Instance. Settings
            // not given here therefore come from the global instance as it stands when this
            // constructor runs.
            this.Configuration = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.MergeConfigurations(
                Communication.REST.RestApi.v1_0_0.Generated.Client.GlobalConfiguration.Instance,
                new Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration { BasePath = basePath }
            );
            // Synchronous and asynchronous calls use two separate ApiClient instances built from
            // the same merged base path. Replacing one through its property leaves the other
            // unchanged.
            this.Client = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemApi"/> class
        /// using Configuration object
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        public SystemApi(Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration configuration)
        {
            // A null configuration is rejected before any merge, so Configuration is never null
            // after this constructor.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // As in the base-path constructor, the given configuration is merged over the global
            // instance instead of being used on its own.
            this.Configuration = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.MergeConfigurations(
                GlobalConfiguration.Instance,
                configuration
            );
            this.Client = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public SystemApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // All three dependencies are required. Every request uses the client, the async client
            // and Configuration without further null checks.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            this.Client = client;
            this.AsynchronousClient = asyncClient;
            // This constructor keeps the configuration exactly as given and does not merge it with
            // GlobalConfiguration.Instance, so global settings do not apply here.
            this.Configuration = configuration;
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Gets the Async client.
        /// </summary>
        /// <value>An instance of the IAsynchronousClient</value>
        public IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Gets the client.
        /// </summary>
        /// <value>An instance of the ISynchronousClient</value>
        public ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the base path
        /// </summary>
        public String GetBasePath()
        {
            // Returns the base path from Configuration. After the third constructor, or after the
            // clients are replaced, this need not be the path the clients were built with.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the Configuration</value>
        public IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Provides a factory method hook for the creation of exceptions.
        /// </summary>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ExceptionFactory ExceptionFactory
        {
            get 
            { 
                // Every request reads this property after the HTTP call has returned. If delegates
                // were combined with += into one multicast delegate, each call still reaches the
                // device but then throws InvalidOperationException instead of returning a result.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory; 
            }
            // Setting null is allowed. The null checks after each request then skip exception
            // mapping, and every response is returned to the caller as it arrived.
            set { _exceptionFactory = value; }
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>DateTimeDto</returns>
        public DateTimeDto GetDateTime(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.DateTimeDto> localVarResponse = GetDateTimeWithHttpInfo(xRequestID, operationIndex);
            // Only the deserialized body is returned, and status code and headers are dropped. Use
            // GetDateTimeWithHttpInfo when those are needed.
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of DateTimeDto</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.DateTimeDto> GetDateTimeWithHttpInfo(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // A fresh options object is built for every call, so headers added here never carry
            // over to another request.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            // GET requests pass an empty list here. The Content-Type header is added only when the
            // helper returns a non-null value.
            string localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            // to determine the Accept header
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            // The Accept header is derived from the "application/json" list and is added only when
            // the helper returns non-null.
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The request ID header is optional. A null Guid omits X-Request-ID, while any value,
            // including Guid.Empty, is sent formatted by ParameterToString.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }

            // The operation name and caller-supplied index travel with the request options for the
            // client and configuration to use. They do not change the URL or the headers.
            localVarRequestOptions.Operation = "SystemApi.GetDateTime";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // The key is looked up a second time here, so the value sent is whatever the
                // configuration returns at this moment.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (BasicAuth) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request

            var localVarResponse = this.Client.Get<DateTimeDto>("/dateTime", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                // The factory receives the bare method name, such as "GetDateTime", without the
                // "SystemApi." prefix used in RequestOptions.Operation. Code that matches on
                // either string must use the matching form.
                Exception _exception = ExceptionFactory("GetDateTime", localVarResponse);
                // A non-null result is thrown only after the request has completed. For
                // PutDateTime this means the device may already have changed its clock before the
                // exception surfaces.
                if (_exception != null) throw _exception;
            }

            // The full response is returned, including status and headers, once the exception
            // factory has produced no exception.
            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of DateTimeDto</returns>
        public async System.Threading.Tasks.Task<DateTimeDto> GetDateTimeAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context. Callers must not rely on returning to a UI thread here.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.DateTimeDto> localVarResponse = await GetDateTimeWithHttpInfoAsync(xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (DateTimeDto)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.DateTimeDto>> GetDateTimeWithHttpInfoAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // This builds the same headers as the synchronous GetDateTime. The only differences
            // are the async client and the cancellation token.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            string localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            // to determine the Accept header
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }

            localVarRequestOptions.Operation = "SystemApi.GetDateTime";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (BasicAuth) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }


            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<DateTimeDto>("/dateTime", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // The same bare operation name is passed here as in the synchronous path, so one
                // factory handles both.
                Exception _exception = ExceptionFactory("GetDateTime", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>DeviceId</returns>
        public DeviceId GetDeviceId(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Only the body is returned. Use GetDeviceIdWithHttpInfo for status and headers.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.DeviceId> localVarResponse = GetDeviceIdWithHttpInfo(xRequestID, operationIndex);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of DeviceId</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.DeviceId> GetDeviceIdWithHttpInfo(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // A fresh options object is built for every call.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            string localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            // to determine the Accept header
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // Null omits the X-Request-ID header. Any Guid value is sent.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }

            localVarRequestOptions.Operation = "SystemApi.GetDeviceId";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // This is the only authentication header on this endpoint.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }

            // make the HTTP request

            var localVarResponse = this.Client.Get<DeviceId>("/deviceId", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                // Receives "GetDeviceId" without the class prefix.
                Exception _exception = ExceptionFactory("GetDeviceId", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of DeviceId</returns>
        public async System.Threading.Tasks.Task<DeviceId> GetDeviceIdAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // The continuation does not resume on the caller's context.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.DeviceId> localVarResponse = await GetDeviceIdWithHttpInfoAsync(xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (DeviceId)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.DeviceId>> GetDeviceIdWithHttpInfoAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            string localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            // to determine the Accept header
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // Null omits the X-Request-ID header, as in the synchronous path.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }

            localVarRequestOptions.Operation = "SystemApi.GetDeviceId";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // Only the API key is sent, matching the synchronous device ID call.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<DeviceId>("/deviceId", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // Receives the same operation name as the synchronous path.
                Exception _exception = ExceptionFactory("GetDeviceId", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ModelVersion</returns>
        public ModelVersion GetVersions(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Only the body is returned. Use GetVersionsWithHttpInfo for status and headers.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.ModelVersion> localVarResponse = GetVersionsWithHttpInfo(xRequestID, operationIndex);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of ModelVersion</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.ModelVersion> GetVersionsWithHttpInfo(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            string localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            // to determine the Accept header
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // Null omits the X-Request-ID header.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }

            // The operation name and index are recorded even though this endpoint adds no
            // authentication headers.
            localVarRequestOptions.Operation = "SystemApi.GetVersions";
            localVarRequestOptions.OperationIndex = operationIndex;

            // make the HTTP request

            var localVarResponse = this.Client.Get<ModelVersion>("/versions", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                // Receives "GetVersions" without the class prefix.
                Exception _exception = ExceptionFactory("GetVersions", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ModelVersion</returns>
        public async System.Threading.Tasks.Task<ModelVersion> GetVersionsAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // The continuation does not resume on the caller's context.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.ModelVersion> localVarResponse = await GetVersionsWithHttpInfoAsync(xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (ModelVersion)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.ModelVersion>> GetVersionsWithHttpInfoAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            string localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            // to determine the Accept header
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // Null omits the X-Request-ID header.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }

            // No authentication headers follow this point, matching the synchronous versions call.
            localVarRequestOptions.Operation = "SystemApi.GetVersions";
            localVarRequestOptions.OperationIndex = operationIndex;


            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<ModelVersion>("/versions", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // Receives the same operation name as the synchronous path.
                Exception _exception = ExceptionFactory("GetVersions", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>SuccessRsp</returns>
        public SuccessRsp PutDateTime(DateTimeDto dateTimeDto, Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Only the SuccessRsp body is returned. Use PutDateTimeWithHttpInfo for status and
            // headers.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> localVarResponse = PutDateTimeWithHttpInfo(dateTimeDto, xRequestID, operationIndex);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of SuccessRsp</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> PutDateTimeWithHttpInfo(DateTimeDto dateTimeDto, Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // verify the required parameter 'dateTimeDto' is set
            if (dateTimeDto == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'dateTimeDto' when calling SystemApi->PutDateTime");

            // This point is reached only with a non-null body. A null DTO throws ApiException with
            // code 400 before any request is built, not ArgumentNullException, so callers catching
            // ApiException also see this local check.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // Unlike the GET calls, the PUT declares "application/json" for Content-Type, so the
            // body is sent with that header when the helper returns a value.
            string[] _contentTypes = new string[] {
                "application/json"
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            string localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            // to determine the Accept header
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }
            // The DTO is attached as the request body and serialized by the client. It is not read
            // or copied here, so changes made to it before the call returns may reach the request.
            localVarRequestOptions.Data = dateTimeDto;

            // The operation name and index are recorded for the client and configuration.
            localVarRequestOptions.Operation = "SystemApi.PutDateTime";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // The API key header is added only when the key with its prefix is non-empty.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (BasicAuth) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request

            var localVarResponse = this.Client.Put<SuccessRsp>("/dateTime", localVarRequestOptions, this.Configuration);
            if (ExceptionFactory != null)
            {
                // The exception factory runs after the device has processed the PUT, so an
                // exception here does not mean the clock was left unchanged.
                Exception _exception = ExceptionFactory("PutDateTime", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of SuccessRsp</returns>
        public async System.Threading.Tasks.Task<SuccessRsp> PutDateTimeAsync(DateTimeDto dateTimeDto, Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // The continuation does not resume on the caller's context.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> localVarResponse = await PutDateTimeWithHttpInfoAsync(dateTimeDto, xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">COMMON_X_REQUEST_ID_DESCRIPTION SENDER_T1SA_FORMAT (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (SuccessRsp)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp>> PutDateTimeWithHttpInfoAsync(DateTimeDto dateTimeDto, Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // verify the required parameter 'dateTimeDto' is set
            if (dateTimeDto == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'dateTimeDto' when calling SystemApi->PutDateTime");

            // As in the synchronous path, a null DTO has already thrown ApiException with code 400
            // before anything is sent.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] _contentTypes = new string[] {
                "application/json"
            };

            // to determine the Content-Type header
            string[] _contentTypes2 = new string[] {
                "application/json"
            };
            string localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            // to determine the Accept header
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_contentTypes2);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }
            // The DTO is attached as the JSON body, as in the synchronous PutDateTime.
            localVarRequestOptions.Data = dateTimeDto;

            localVarRequestOptions.Operation = "SystemApi.PutDateTime";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (ApiKeyHeader) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (BasicAuth) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // The bearer token is added only when configured and no Authorization header
                // already exists.
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }


            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PutAsync<SuccessRsp>("/dateTime", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            if (ExceptionFactory != null)
            {
                // Receives "PutDateTime" without the class prefix, the same name as in the
                // synchronous path.
                Exception _exception = ExceptionFactory("PutDateTime", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

    }
}
