using System;
using System.Threading;
using RestSharp;
using Communication.REST.RestApi.v1_0_0.Generated.Client;
using Communication.REST.RestApi.v1_0_0.Generated.Model;

namespace Communication.REST.RestApi.v1_0_0.Generated.Api {
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    internal class ModelApiApi : IModelApiApi, IModelApiApiSync, Communication.REST.RestApi.v1_0_0.Generated.Client.IApiAccessor, IModelApiApiAsync {
        /// <summary>
        /// Until a constructor runs, this factory turns no response into an exception. Every
        /// constructor shown replaces it with Configuration.DefaultExceptionFactory, so the no-op
        /// only survives if a caller assigns it back.
        /// </summary>
        private Communication.REST.RestApi.v1_0_0.Generated.Client.ExceptionFactory _exceptionFactory = (name, response) => null;
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelApiApi"/> class
        /// using Configuration.Default
        /// </summary>
        public ModelApiApi() : this((string) null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelApiApi"/> class
        /// using Configuration.Default
        /// </summary>
        /// <param name="basePath">The target service's base path in URL format.</param>
        /// <exception cref="ApiException"></exception>
        public ModelApiApi(string basePath) {
            // The explicit base path is layered over GlobalConfiguration.Instance. Other global
            // settings such as keys and tokens still apply, and a null basePath from the
            // parameterless constructor leaves the global base path in effect.
            this.Configuration = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.MergeConfigurations(
                Communication.REST.RestApi.v1_0_0.Generated.Client.GlobalConfiguration.Instance,
                new Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration { BasePath = basePath }
            );
            // The blocking and async clients are separate instances but share the same merged base
            // path. A later change to Configuration.BasePath does not re-point them.
            this.Client = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelApiApi"/> class
        /// using a Configuration object
        /// </summary>
        /// <param name="configuration">An instance of Configuration.</param>
        /// <exception cref="ApiException"></exception>
        public ModelApiApi(Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration configuration) {
            if (configuration == null) throw new System.ArgumentNullException("configuration");

            // The caller's configuration is merged over the global one rather than used as is, so
            // unset values fall back to GlobalConfiguration.Instance.
            this.Configuration = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.MergeConfigurations(
                Communication.REST.RestApi.v1_0_0.Generated.Client.GlobalConfiguration.Instance,
                configuration
            );
            this.Client = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelApiApi"/> class
        /// using a Configuration object
        /// </summary>
        /// <param name="client">An instance of ApiClient (optional)</param>
        /// <param name="configuration">An instance of Configuration (optional)</param>
        /// <exception cref="ApiException"></exception>
        public ModelApiApi(Communication.REST.RestApi.v1_0_0.Generated.Client.ISynchronousClient client, Communication.REST.RestApi.v1_0_0.Generated.Client.IAsynchronousClient asyncClient, Communication.REST.RestApi.v1_0_0.Generated.Client.IReadableConfiguration configuration) {
            // Injected clients and configuration are used exactly as given, with no merge with the
            // global configuration. All three are required because each call path reads them
            // without null checks.
            if (client == null) throw new System.ArgumentNullException("client");
            if (asyncClient == null) throw new System.ArgumentNullException("asyncClient");
            if (configuration == null) throw new System.ArgumentNullException("configuration");

            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Gets the async client.
        /// </summary>
        /// <value>An instance of the AsynchronousClient.</value>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Gets the client.
        /// </summary>
        /// <value>An instance of the SynchronousClient.</value>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path.</value>
        public String GetBasePath() {
            // This reads the configuration, not the clients. If Configuration is replaced after
            // construction, it may differ from the base path the clients were built with.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the Configuration</value>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Provides a factory method hook for the creation of exceptions.
        /// </summary>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ExceptionFactory ExceptionFactory {
            get {
                // A multicast delegate would run every handler and hand back only the last result.
                // An exception built by an earlier handler would be lost, so reading the property
                // fails fast instead. A null factory passes this check and makes the call sites
                // skip error mapping.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1) {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// get message from external host
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="modelApiMessage"></param>
        /// <param name="xRequestID"></param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ModelApiMessage</returns>
        public ModelApiMessage PostMessage(ModelApiMessage modelApiMessage, Guid? xRequestID = null, int operationIndex = 0) {
            // Only the body is returned. Status and headers are dropped, and any failure surfaces
            // only if ExceptionFactory produces an exception.
            ApiResponse<ModelApiMessage> localVarResponse = PostMessageWithHttpInfo(modelApiMessage, xRequestID, operationIndex);
            return localVarResponse.Data;
        }

        /// <summary>
        /// get message from external host
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="modelApiMessage"></param>
        /// <param name="xRequestID"></param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of ModelApiMessage</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<ModelApiMessage> PostMessageWithHttpInfo(ModelApiMessage modelApiMessage, Guid? xRequestID = null, int operationIndex = 0) {
            // verify the required parameter 'modelApiMessage' is set
            if (modelApiMessage == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'modelApiMessage' when calling ModelApiApi->PostMessage");

            // A fresh options object per call keeps headers from one request from leaking into the
            // next.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            String[] _contentTypes = new String[] {
                "application/json"
            };
            String[] _accepts = new String[] {
                "application/json"
            };

            // The header is added only when selection yields a value, so a null result sends no
            // Content-Type rather than an empty one.
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            // A null request ID omits the header entirely. A value is formatted through
            // ClientUtils.ParameterToString, like other header parameters.
            if (xRequestID != null) {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }
            localVarRequestOptions.Data = modelApiMessage;

            // make the HTTP request
            localVarRequestOptions.Operation = "ModelApiApi.PostMessage";
            // OperationIndex is carried alongside the operation name so the client can choose
            // among per-operation settings. 0 is the default.
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (ApiKeyAuth) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key"))) {
                // The key is looked up once for the check and again for the value. A null or empty
                // result sends no x-api-key header.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (BearerAuth) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization")) {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // The path is relative; the client resolves it against its base path and sends Data as
            // the JSON body.
            var localVarResponse = this.Client.Post<ModelApiMessage>("/message", localVarRequestOptions, this.Configuration);
            // Errors are decided here, not by the transport. If the factory returns null, or is
            // null, the response is returned even for a non-success status, and Data may then be
            // null or default.
            if (ExceptionFactory != null) {
                Exception exception = ExceptionFactory("PostMessage", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// get message from external host
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="modelApiMessage"></param>
        /// <param name="xRequestID"></param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ModelApiMessage</returns>
        public async System.Threading.Tasks.Task<ModelApiMessage> PostMessageAsync(ModelApiMessage modelApiMessage, Guid? xRequestID = null, int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken)) {
            // ConfigureAwait(false) avoids resuming on the caller's synchronization context, so
            // blocking on this task from such a context does not deadlock here.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<ModelApiMessage> localVarResponse = await PostMessageWithHttpInfoAsync(modelApiMessage, xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;
        }

        /// <summary>
        /// get message from external host
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="modelApiMessage"></param>
        /// <param name="xRequestID"></param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (ModelApiMessage)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<ModelApiMessage>> PostMessageWithHttpInfoAsync(ModelApiMessage modelApiMessage, Guid? xRequestID = null, int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken)) {
            // verify the required parameter 'modelApiMessage' is set
            if (modelApiMessage == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'modelApiMessage' when calling ModelApiApi->PostMessage");

            // This mirrors the blocking path step for step. Header and authentication changes must
            // be made in both methods to keep them in step.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            String[] _contentTypes = new String[] {
                "application/json"
            };
            String[] _accepts = new String[] {
                "application/json"
            };

            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            if (localVarContentType != null) localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);

            var localVarAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarAccept != null) localVarRequestOptions.HeaderParameters.Add("Accept", localVarAccept);

            if (xRequestID != null) {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            }
            localVarRequestOptions.Data = modelApiMessage;

            // make the HTTP request
            localVarRequestOptions.Operation = "ModelApiApi.PostMessage";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (ApiKeyAuth) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key"))) {
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (BearerAuth) required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization")) {
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // The async path uses AsynchronousClient, not Client, so a custom client injected for
            // only one of them affects only that path. The cancellation token is passed through to
            // the HTTP call.
            var localVarResponse = await this.AsynchronousClient.PostAsync<ModelApiMessage>("/message", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // The factory is passed the name "PostMessage" for both variants, so a mapped
            // exception cannot tell whether the blocking or async call produced it.
            if (ExceptionFactory != null) {
                Exception exception = ExceptionFactory("PostMessage", localVarResponse);
                if (exception != null) throw exception;
            }

            return localVarResponse;
        }
    }
}
