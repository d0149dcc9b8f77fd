using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.REST.RestApi.v1_0_0.Generated.Client;
using Communication.REST.RestApi.v1_0_0.Generated.Model;

namespace Communication.REST.RestApi.v1_0_0.Generated.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    internal class UpdateApi : IUpdateApi
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateApi"/> class
        /// using Configuration object
        /// </summary>
        public UpdateApi()
            : this((string)null)
        {
        }

        /// <summary>
        /// Gets or sets the configuration object
        /// </summary>
        /// <value>An instance of the Configuration</value>
        public Client.IReadableConfiguration Configuration { get; set; }

        /// <summary>
        /// Provides a factory method hook for the creation of exceptions.
        /// </summary>
        private Communication.REST.RestApi.v1_0_0.Generated.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Gets or sets the Exception factory. Cannot contain more than one method
        /// IMPORTANT! For parallelization, use async methods.
        /// </summary>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ExceptionFactory ExceptionFactory
        {
            get
            {
                // Every request reads this getter after its HTTP call returns. A combined delegate
                // (factory += other) therefore makes each call throw InvalidOperationException
                // even though the request was already sent.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // No check happens on assignment, so a multicast delegate is only rejected on the next
            // read. Assigning null turns off the error mapping: responses are then returned as
            // they are.
            set { _exceptionFactory = value; }
        }

        /// <summary>
        /// Gets an asynchronous API client
        /// </summary>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Gets an synchronous API client
        /// </summary>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ISynchronousClient Client { get; set; }

        /// <summary>
        /// Returns the base path of the API client
        /// </summary>
        /// <returns>The base path</returns>
        public String GetBasePath()
        {
            // This reads through Configuration, so it throws NullReferenceException if the
            // property was set to null after construction.
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateApi"/> class
        /// using Configuration object
        /// </summary>
        /// <param name="basePath">The target service's base path in URL format.</param>
        public UpdateApi(string basePath)
        {
            // Global settings are merged with a configuration that carries only the base path. The
            // clients below are built from the merged result, not from the raw argument, so a null
            // basePath leaves the base path to the merge.
            this.Configuration = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.MergeConfigurations(
                Communication.REST.RestApi.v1_0_0.Generated.Client.GlobalConfiguration.Instance,
                new Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration { BasePath = basePath }
            );
            // The synchronous and asynchronous clients are two separate ApiClient instances built
            // from the same base path. Replacing one through its property does not affect the
            // other.
            this.Client = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            // The constructor installs the default factory, so non-success responses are checked
            // unless a caller later replaces or clears it.
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateApi"/> class
        /// using Configuration object
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        /// <exception cref="ArgumentNullException"></exception>
        public UpdateApi(Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration configuration)
        {
            // A null configuration is rejected here, before the merge with the global instance.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The caller's configuration is merged with the global one; the instance keeps the
            // merged object, not the one passed in.
            this.Configuration = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.MergeConfigurations(
                Communication.REST.RestApi.v1_0_0.Generated.Client.GlobalConfiguration.Instance,
                configuration
            );
            this.Client = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            // Matches the other constructors: the default error mapping is always installed at
            // construction.
            ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateApi"/> class
        /// using a Configuration object and client instance.
        /// </summary>
        /// <param name="client">The client interface for synchronous API access.</param>
        /// <param name="asyncClient">The client interface for asynchronous API access.</param>
        /// <param name="configuration">The configuration object.</param>
        public UpdateApi(Communication.REST.RestApi.v1_0_0.Generated.Client.ISynchronousClient client, Communication.REST.RestApi.v1_0_0.Generated.Client.IAsynchronousClient asyncClient, Communication.REST.RestApi.v1_0_0.Generated.Client.IReadableConfiguration configuration)
        {
            // All three dependencies are required. This constructor does no merge with global
            // settings; the configuration is used exactly as given.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // The injected clients are used as given, which lets callers share clients or replace
            // them with test doubles.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// get available updates for a specific version
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="activeVersion">The version of the host computer that is currently used by the terminal that asks for an update.</param>
        /// <param name="otherVersion">The version of the host computer that the terminal is currently sleeping on if the terminal uses duel boot over network which if the OS is faulty there is support for booting the other version of the OS.</param>
        /// <param name="terminalIP">The IP address of the terminal.</param>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="id">Tracing and correlation identifier string that follows the request throughout different independent service layers. `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>UpdateAvailable</returns>
        public UpdateAvailable GetAvailable(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = default(Guid?), string id = default(string), int operationIndex = 0)
        {
            // Status code and headers are dropped here; only the deserialized body is returned.
            // Use the WithHttpInfo form when those are needed.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<UpdateAvailable> localVarResponse = GetAvailableWithHttpInfo(activeVersion, otherVersion, terminalIP, xRequestID, id, operationIndex);
            return localVarResponse.Data;
        }

        /// <summary>
        /// get available updates for a specific version
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="activeVersion">The version of the host computer that is currently used by the terminal that asks for an update.</param>
        /// <param name="otherVersion">The version of the host computer that the terminal is currently sleeping on if the terminal uses duel boot over network which if the OS is faulty there is support for booting the other version of the OS.</param>
        /// <param name="terminalIP">The IP address of the terminal.</param>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="id">Tracing and correlation identifier string that follows the request throughout different independent service layers. `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of UpdateAvailable</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<UpdateAvailable> GetAvailableWithHttpInfo(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = default(Guid?), string id = default(string), int operationIndex = 0)
        {
            // verify the required parameter 'activeVersion' is set
            if (activeVersion == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'activeVersion' when calling UpdateApi->GetAvailable");
            // verify the required parameter 'otherVersion' is set
            if (otherVersion == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'otherVersion' when calling UpdateApi->GetAvailable");
            // verify the required parameter 'terminalIP' is set
            if (terminalIP == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'terminalIP' when calling UpdateApi->GetAvailable");

            // A new options object is built for every call, so headers and query values never
            // carry over between requests.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] localVarHttpContentTypes = new string[] {
            };
            // The content-type list is empty because a GET sends no body. A Content-Type header is
            // added only if SelectHeaderContentType returns non-null for an empty list.
            string localVarHttpContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(localVarHttpContentTypes);
            if (localVarHttpContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            string[] localVarHttpHeaderAccepts = new string[] {
                "application/json"
            };
            // Only JSON is accepted, matching the UpdateAvailable deserialization.
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(localVarHttpHeaderAccepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);


            // The three required values were null-checked above, so they are always present in the
            // query. An empty string is not rejected and is sent as an empty value.
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "activeVersion", activeVersion));
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "otherVersion", otherVersion));
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "terminalIP", terminalIP));
            // The id is optional and omitted from the query only when null; an empty string is
            // still sent.
            if (id != null)
                localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "id", id));
            // The header is added only when the nullable Guid has a value. With no value, no
            // X-Request-ID header is sent.
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter

            // The operation name and index travel with the request options. Keep the name
            // identical in the blocking and async forms so both report the same operation.
            localVarRequestOptions.Operation = "UpdateApi.GetAvailable";
            localVarRequestOptions.OperationIndex = operationIndex;

            // make the HTTP request
            var localVarResponse = this.Client.Get<UpdateAvailable>("/available", localVarRequestOptions, this.Configuration);

            // This runs after the request has completed. A non-null exception from the factory
            // replaces the normal return, so the caller never sees the response. A null result
            // means the response is accepted as is, whatever its status.
            if (ExceptionFactory != null)
            {
                // The name passed here must match the operation, because the factory receives it
                // to build its error message.
                Exception _exception = ExceptionFactory("GetAvailable", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// get available updates for a specific version
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="activeVersion">The version of the host computer that is currently used by the terminal that asks for an update.</param>
        /// <param name="otherVersion">The version of the host computer that the terminal is currently sleeping on if the terminal uses duel boot over network which if the OS is faulty there is support for booting the other version of the OS.</param>
        /// <param name="terminalIP">The IP address of the terminal.</param>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="id">Tracing and correlation identifier string that follows the request throughout different independent service layers. `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of UpdateAvailable</returns>
        public async System.Threading.Tasks.Task<UpdateAvailable> GetAvailableAsync(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = default(Guid?), string id = default(string), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // ConfigureAwait(false) lets the continuation run without the caller's synchronization
            // context. This avoids a deadlock when a caller blocks on the returned task.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<UpdateAvailable> localVarResponse = await GetAvailableWithHttpInfoAsync(activeVersion, otherVersion, terminalIP, xRequestID, id, operationIndex, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// get available updates for a specific version
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="activeVersion">The version of the host computer that is currently used by the terminal that asks for an update.</param>
        /// <param name="otherVersion">The version of the host computer that the terminal is currently sleeping on if the terminal uses duel boot over network which if the OS is faulty there is support for booting the other version of the OS.</param>
        /// <param name="terminalIP">The IP address of the terminal.</param>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="id">Tracing and correlation identifier string that follows the request throughout different independent service layers. `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (UpdateAvailable)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<UpdateAvailable>> GetAvailableWithHttpInfoAsync(string activeVersion, string otherVersion, string terminalIP, Guid? xRequestID = default(Guid?), string id = default(string), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // verify the required parameter 'activeVersion' is set
            if (activeVersion == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'activeVersion' when calling UpdateApi->GetAvailable");
            // verify the required parameter 'otherVersion' is set
            if (otherVersion == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'otherVersion' when calling UpdateApi->GetAvailable");
            // verify the required parameter 'terminalIP' is set
            if (terminalIP == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'terminalIP' when calling UpdateApi->GetAvailable");

            // The async form builds the same request as the blocking one. Changes to parameters or
            // headers must be made in both places.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] localVarHttpContentTypes = new string[] {
            };
            string localVarHttpContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(localVarHttpContentTypes);
            if (localVarHttpContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            string[] localVarHttpHeaderAccepts = new string[] {
                "application/json"
            };
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(localVarHttpHeaderAccepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);


            // The required values were checked above, so none of these is null; empty strings pass
            // through unchanged.
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "activeVersion", activeVersion));
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "otherVersion", otherVersion));
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "terminalIP", terminalIP));
            // The id is added only when not null, as in the blocking form.
            if (id != null)
                localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "id", id));
            // X-Request-ID is sent only when the Guid has a value.
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter

            // This uses the same operation name as the blocking form, so both are treated alike.
            localVarRequestOptions.Operation = "UpdateApi.GetAvailable";
            localVarRequestOptions.OperationIndex = operationIndex;

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<UpdateAvailable>("/available", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // This is the same post-response check as the blocking form; a non-null result is
            // thrown instead of returning.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetAvailable", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// get the versions that can boot over network
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>KEMVersions</returns>
        public KEMVersions GetKEMVersion(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Only the body is returned; status and headers are discarded.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<KEMVersions> localVarResponse = GetKEMVersionWithHttpInfo(xRequestID, operationIndex);
            return localVarResponse.Data;
        }

        /// <summary>
        /// get the versions that can boot over network
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of KEMVersions</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<KEMVersions> GetKEMVersionWithHttpInfo(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // This endpoint takes no required inputs, so no parameter validation comes before the
            // request.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] localVarHttpContentTypes = new string[] {
            };
            string localVarHttpContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(localVarHttpContentTypes);
            if (localVarHttpContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            string[] localVarHttpHeaderAccepts = new string[] {
                "application/json"
            };
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(localVarHttpHeaderAccepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);


            // The optional tracing header is the only input sent with this request.
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter

            // The operation name must stay in step with the async form.
            localVarRequestOptions.Operation = "UpdateApi.GetKEMVersion";
            localVarRequestOptions.OperationIndex = operationIndex;

            // make the HTTP request
            var localVarResponse = this.Client.Get<KEMVersions>("/KEMVersion", localVarRequestOptions, this.Configuration);

            if (ExceptionFactory != null)
            {
                // The factory gets "GetKEMVersion" and decides whether the response becomes an
                // exception.
                Exception _exception = ExceptionFactory("GetKEMVersion", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// get the versions that can boot over network
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of KEMVersions</returns>
        public async System.Threading.Tasks.Task<KEMVersions> GetKEMVersionAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // ConfigureAwait(false) avoids resuming on the caller's context.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<KEMVersions> localVarResponse = await GetKEMVersionWithHttpInfoAsync(xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// get the versions that can boot over network
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (KEMVersions)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<KEMVersions>> GetKEMVersionWithHttpInfoAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // This mirrors the blocking form; keep both in sync.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] localVarHttpContentTypes = new string[] {
            };
            string localVarHttpContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(localVarHttpContentTypes);
            if (localVarHttpContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            string[] localVarHttpHeaderAccepts = new string[] {
                "application/json"
            };
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(localVarHttpHeaderAccepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);


            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter

            localVarRequestOptions.Operation = "UpdateApi.GetKEMVersion";
            localVarRequestOptions.OperationIndex = operationIndex;

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.GetAsync<KEMVersions>("/KEMVersion", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // This is the same post-response error mapping as the blocking form.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("GetKEMVersion", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// update server knows that the terminal has updated itself
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="report">report after the terminal updated itself</param>
        /// <param name="terminalIP">The IP address of the terminal.</param>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="id">Tracing and correlation identifier string that follows the request throughout different independent service layers. `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>SuccessRsp</returns>
        public SuccessRsp PostReportTerminal(ReportTerminalState report, string terminalIP, Guid? xRequestID = default(Guid?), string id = default(string), int operationIndex = 0)
        {
            // The success body is returned without status or headers.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<SuccessRsp> localVarResponse = PostReportTerminalWithHttpInfo(report, terminalIP, xRequestID, id, operationIndex);
            return localVarResponse.Data;
        }

        /// <summary>
        /// update server knows that the terminal has updated itself
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="report">report after the terminal updated itself</param>
        /// <param name="terminalIP">The IP address of the terminal.</param>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="id">Tracing and correlation identifier string that follows the request throughout different independent service layers. `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of SuccessRsp</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<SuccessRsp> PostReportTerminalWithHttpInfo(ReportTerminalState report, string terminalIP, Guid? xRequestID = default(Guid?), string id = default(string), int operationIndex = 0)
        {
            // verify the required parameter 'terminalIP' is set
            if (terminalIP == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'terminalIP' when calling UpdateApi->PostReportTerminal");

            // Only terminalIP is required for this call; the report itself is not checked before
            // sending.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] localVarHttpContentTypes = new string[] {
            };
            // The content-type list is empty even though this is a POST, since nothing is placed
            // in a body.
            string localVarHttpContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(localVarHttpContentTypes);
            if (localVarHttpContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            string[] localVarHttpHeaderAccepts = new string[] {
                "application/json"
            };
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(localVarHttpHeaderAccepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);


            // terminalIP is non-null here because of the check above.
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "terminalIP", terminalIP));
            // The id is omitted only when null.
            if (id != null)
                localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "id", id));
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            // The report goes out as a header named "report", converted by ParameterToString, not
            // as a request body. Unlike terminalIP it is not null-checked before this point.
            localVarRequestOptions.HeaderParameters.Add("report", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString((report))); // header parameter

            // The operation name is shared with the async form.
            localVarRequestOptions.Operation = "UpdateApi.PostReportTerminal";
            localVarRequestOptions.OperationIndex = operationIndex;

            // make the HTTP request
            var localVarResponse = this.Client.Post<SuccessRsp>("/reportTerminal", localVarRequestOptions, this.Configuration);

            // Any exception returned by the factory replaces the normal return.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("PostReportTerminal", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }

        /// <summary>
        /// update server knows that the terminal has updated itself
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="report">report after the terminal updated itself</param>
        /// <param name="terminalIP">The IP address of the terminal.</param>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="id">Tracing and correlation identifier string that follows the request throughout different independent service layers. `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of SuccessRsp</returns>
        public async System.Threading.Tasks.Task<SuccessRsp> PostReportTerminalAsync(ReportTerminalState report, string terminalIP, Guid? xRequestID = default(Guid?), string id = default(string), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // ConfigureAwait(false) keeps the continuation off the caller's context.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<SuccessRsp> localVarResponse = await PostReportTerminalWithHttpInfoAsync(report, terminalIP, xRequestID, id, operationIndex, cancellationToken).ConfigureAwait(false);
            return localVarResponse.Data;

        }

        /// <summary>
        /// update server knows that the terminal has updated itself
        /// </summary>
        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="report">report after the terminal updated itself</param>
        /// <param name="terminalIP">The IP address of the terminal.</param>
        /// <param name="xRequestID">A unique id for tracking requests at any level of the system `(optional)</param>
        /// <param name="id">Tracing and correlation identifier string that follows the request throughout different independent service layers. `(optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (SuccessRsp)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<SuccessRsp>> PostReportTerminalWithHttpInfoAsync(ReportTerminalState report, string terminalIP, Guid? xRequestID = default(Guid?), string id = default(string), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // verify the required parameter 'terminalIP' is set
            if (terminalIP == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'terminalIP' when calling UpdateApi->PostReportTerminal");

            // Only terminalIP is validated, as in the blocking form.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            string[] localVarHttpContentTypes = new string[] {
            };
            string localVarHttpContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(localVarHttpContentTypes);
            if (localVarHttpContentType != null)
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarHttpContentType);

            string[] localVarHttpHeaderAccepts = new string[] {
                "application/json"
            };
            string localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(localVarHttpHeaderAccepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);


            // The required terminalIP was checked above and is always included in the query.
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "terminalIP", terminalIP));
            if (id != null)
                localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "id", id));
            if (xRequestID != null)
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID)); // header parameter
            // The report goes in a header named "report", as in the blocking form, and is not
            // null-checked here either.
            localVarRequestOptions.HeaderParameters.Add("report", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString((report))); // header parameter

            localVarRequestOptions.Operation = "UpdateApi.PostReportTerminal";
            localVarRequestOptions.OperationIndex = operationIndex;

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<SuccessRsp>("/reportTerminal", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // This is the same post-response check as the other operations.
            if (ExceptionFactory != null)
            {
                Exception _exception = ExceptionFactory("PostReportTerminal", localVarResponse);
                if (_exception != null) throw _exception;
            }

            return localVarResponse;
        }
    }
}
