/*
 * Wraps four POST endpoints, /login, /logout, /startPairing and /unpair, in typed calls that
 * return deserialized models. Each endpoint has four entry points: a synchronous and an
 * asynchronous method that return only the body, each delegating to a WithHttpInfo method. That
 * method builds a fresh RequestOptions with Accept, an optional X-Request-ID, query values and
 * authentication headers, then posts it through Client or AsynchronousClient. After every response
 * the ExceptionFactory hook is consulted and may turn the response into a thrown exception. The
 * Configuration, both clients and the factory are instance state shared by all calls; they are
 * fixed by the chosen constructor and can be replaced through public setters.
 */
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
    internal class ClientsApi : IClientsApi
    {
        /// <summary>
        /// Backing field for ExceptionFactory. Its initial lambda returns null for any response, so
        /// it would never raise an exception. Each constructor replaces it with
        /// Configuration.DefaultExceptionFactory before any endpoint method can run; the
        /// parameterless constructor does this by chaining to the base-path constructor.
        /// </summary>
        private Communication.REST.RestApi.v1_0_0.Generated.Client.ExceptionFactory _exceptionFactory = (name, response) => null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientsApi"/> class
        /// using GlobalConfiguration.Instance
        /// </summary>
        public ClientsApi() : this((string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientsApi"/> class
        /// using GlobalConfiguration.Instance and the given base path
        /// </summary>
        public ClientsApi(String basePath)
        {
            // The base path, which is null when reached from the parameterless constructor, is
            // placed in a new Configuration. That object and GlobalConfiguration.Instance are
            // handed to MergeConfigurations, and the merged result becomes Configuration, so later
            // reads of BasePath, API keys and AccessToken come from it.
            this.Configuration = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.MergeConfigurations(
                Communication.REST.RestApi.v1_0_0.Generated.Client.GlobalConfiguration.Instance,
                new Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration { BasePath = basePath }
            );
            // Two separate ApiClient objects are built from the merged BasePath rather than the
            // raw argument: this one serves the synchronous methods and the next one serves the
            // asynchronous methods.
            this.Client = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            // Replaces the null-returning initial delegate with the library default, which every
            // endpoint method consults after each response.
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientsApi"/> class
        /// using a Configuration object
        /// </summary>
        /// <param name="configuration">An instance of Configuration</param>
        public ClientsApi(Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration configuration)
        {
            // A null configuration is rejected with ArgumentNullException before merging, so
            // MergeConfigurations never receives a null caller configuration.
            if (configuration == null) throw new ArgumentNullException("configuration");

            // As in the base-path constructor, the stored Configuration is the merge with
            // GlobalConfiguration.Instance. Settings of the passed object reach requests only as
            // far as the merged result carries them.
            this.Configuration = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.MergeConfigurations(
                Communication.REST.RestApi.v1_0_0.Generated.Client.GlobalConfiguration.Instance,
                configuration
            );
            // Clients are built from the merged BasePath. As in the other constructor, synchronous
            // and asynchronous calls get separate ApiClient instances.
            this.Client = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            this.AsynchronousClient = new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiClient(this.Configuration.BasePath);
            // Same default factory as the base-path constructor. Assign ExceptionFactory after
            // construction to change how responses are turned into exceptions.
            ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientsApi"/> class
        /// using a client instance.
        /// </summary>
        public ClientsApi(ISynchronousClient client, IAsynchronousClient asyncClient, IReadableConfiguration configuration)
        {
            // All three dependencies are checked before any property is set, so a failed check
            // throws before the object holds any of them.
            if (client == null) throw new ArgumentNullException("client");
            if (asyncClient == null) throw new ArgumentNullException("asyncClient");
            if (configuration == null) throw new ArgumentNullException("configuration");

            // Unlike the other constructors, this one stores the caller's clients and
            // configuration exactly as given. It does not merge with GlobalConfiguration.Instance
            // and does not create any ApiClient, so other ISynchronousClient and
            // IAsynchronousClient implementations can be supplied.
            this.Client = client;
            this.AsynchronousClient = asyncClient;
            this.Configuration = configuration;
            // The default factory is installed even when the clients are injected, so response
            // checking behaves the same as with the built-in clients unless ExceptionFactory is
            // reassigned.
            this.ExceptionFactory = Communication.REST.RestApi.v1_0_0.Generated.Client.Configuration.DefaultExceptionFactory;
        }

        /// <summary>
        /// Gets the AsynchronousClient
        /// </summary>
        /// <value>An instance of the IAsynchronousClient</value>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.IAsynchronousClient AsynchronousClient { get; set; }

        /// <summary>
        /// Gets the Client
        /// </summary>
        /// <value>An instance of the ISynchronousClient</value>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ISynchronousClient Client { get; set; }

        /// <summary>
        /// Gets the base path of the API client.
        /// </summary>
        /// <value>The base path</value>
        public String GetBasePath()
        {
            // Reads the Configuration property on every call, so assigning a new Configuration
            // changes the returned path. The Client and AsynchronousClient built in the
            // constructors are not rebuilt when that happens.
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
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ExceptionFactory ExceptionFactory
        {
            // Every read validates the delegate. The endpoint methods read this property twice per
            // call, once for the null test and once to invoke it, so a multicast delegate fails on
            // the first read, after the HTTP request has already been made.
            get
            {
                // Invoking a multicast delegate runs all its handlers but yields only the last
                // handler's return value, so exceptions produced by earlier handlers would be
                // silently lost. With two combined handlers, GetInvocationList().Length is 2 and
                // the read throws InvalidOperationException instead.
                if (_exceptionFactory != null && _exceptionFactory.GetInvocationList().Length > 1)
                {
                    throw new InvalidOperationException("Multicast delegate for ExceptionFactory is unsupported.");
                }
                return _exceptionFactory;
            }
            // The setter accepts any value, including null and combined delegates. Null turns off
            // the post-response check in every endpoint method; a combined delegate is only
            // rejected later, when the getter runs.
            set { _exceptionFactory = value; }
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>LoginResponse</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Model.LoginResponse PostLogin(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Returns only the Data of the ApiResponse. Exceptions from argument checks, the
            // client or the ExceptionFactory propagate unchanged.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.LoginResponse> localVarResponse = PostLoginWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of LoginResponse</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.LoginResponse> PostLoginWithHttpInfo(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // A new RequestOptions is created for every call, so headers and query values from one
            // request never carry over to another, and concurrent calls do not share it.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // Empty because no body is placed on these options for /login, so the content-type
            // selector has nothing to choose from.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
            };

            // to determine the Content-Type header
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Content-Type is added only when the selector returns a non-null value. With the
            // empty list above, the selector's result for an empty list decides whether the header
            // appears at all.
            if (localVarContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);
            }

            // The Accept list holds a single entry, application/json, which matches the typed
            // LoginResponse result requested from Post.
            var localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // X-Request-ID is optional. A null Guid? sends no header at all; otherwise
            // ParameterToString turns the Guid into the header text.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID));
            }

            // Operation name and index are carried on the options into the client call. The
            // synchronous and asynchronous variants use the same name "ClientsApi.PostLogin", so
            // this field does not tell them apart.
            localVarRequestOptions.Operation = "ClientsApi.PostLogin";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (api_key) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // The key is looked up twice, once for the emptiness test and once for the value.
                // A null or empty key leaves the request without an x-api-key header instead of
                // failing here. /login sends only this key and no bearer token.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }

            // make the HTTP request
            var localVarResponse = this.Client.Post<Communication.REST.RestApi.v1_0_0.Generated.Model.LoginResponse>("/login", localVarRequestOptions, this.Configuration);

            // The factory receives every response, successful or not, together with the operation
            // name. Which responses count as errors is decided entirely by the factory, not by
            // this method.
            if (ExceptionFactory != null)
            {
                // The operation name passed here is "PostLogin", without the "ClientsApi." prefix
                // used in the Operation field.
                Exception exception = ExceptionFactory("PostLogin", localVarResponse);
                // If the factory returns an exception it is thrown here, so the caller never
                // receives localVarResponse. A null result means the response is accepted as is.
                if (exception != null) throw exception;
            }

            // Returns the whole ApiResponse rather than just Data; the PostLogin wrapper is the
            // one that extracts Data.
            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of LoginResponse</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Model.LoginResponse> PostLoginAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // Passes the request id, operationIndex and cancellation token through to the
            // WithHttpInfo variant. ConfigureAwait(false) lets the continuation resume without
            // returning to a captured synchronization context.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.LoginResponse> localVarResponse = await PostLoginWithHttpInfoAsync(xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            // Only the body is returned, and any exception thrown inside the awaited call surfaces
            // here.
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (LoginResponse)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.LoginResponse>> PostLoginWithHttpInfoAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // The async variant repeats every header and authentication step of
            // PostLoginWithHttpInfo. A change made in one variant is not picked up by the other.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // Empty for the same reason as in the synchronous variant: no body is set on these
            // options.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
            };

            // to determine the Content-Type header
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Content-Type is added only when the selector returns a non-null value for the empty
            // list.
            if (localVarContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);
            }

            // Accept again asks for application/json only.
            var localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // A null request id means no X-Request-ID header is sent.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID));
            }

            // Same operation name as the synchronous call, so code reading Operation sees one name
            // for both variants.
            localVarRequestOptions.Operation = "ClientsApi.PostLogin";
            // The index supplied by the caller, 0 by default, is recorded unchanged on the
            // options.
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (api_key) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // As in the synchronous call, an empty or missing key omits the header, and /login
                // adds no Authorization header.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<Communication.REST.RestApi.v1_0_0.Generated.Model.LoginResponse>("/login", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // The factory check runs only after the awaited request completes. If the token
            // cancels the request first, the exception from PostAsync propagates and the factory
            // is not called.
            if (ExceptionFactory != null)
            {
                // The factory sees the same "PostLogin" name as the synchronous variant, so it
                // cannot tell the two calls apart.
                Exception exception = ExceptionFactory("PostLogin", localVarResponse);
                // A non-null result is thrown from inside the async method, so it surfaces when
                // the returned task is awaited.
                if (exception != null) throw exception;
            }

            // The full ApiResponse completes the task; PostLoginAsync unwraps its Data.
            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>SuccessRsp</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp PostLogout(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Returns only the SuccessRsp body taken from the ApiResponse.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> localVarResponse = PostLogoutWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of SuccessRsp</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> PostLogoutWithHttpInfo(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Fresh options per call, as in the other endpoints, so the Authorization check below
            // starts from an empty header set.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // No body is set for /logout, so the content-type list is empty.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
            };

            // to determine the Content-Type header
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Content-Type appears only if the selector returns a value for the empty list.
            if (localVarContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);
            }

            // Accept is limited to application/json.
            var localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The optional request id is sent only when it is not null.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID));
            }

            // The operation name is shared with PostLogoutWithHttpInfoAsync.
            localVarRequestOptions.Operation = "ClientsApi.PostLogout";
            // The caller's index is stored as given.
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (api_key) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // /logout can send both credentials: the API key here and, if configured, a bearer
                // token in the next step. Either one is omitted when its value is empty.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (bearer) required
            // bearer authentication required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // Added only when an access token is configured and no Authorization header is
                // present yet. With AccessToken "abc" the value sent is "Bearer abc". Because this
                // RequestOptions is new and nothing earlier in the method adds Authorization, the
                // ContainsKey test passes whenever a token exists.
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse = this.Client.Post<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp>("/logout", localVarRequestOptions, this.Configuration);

            // Every response, whatever its status, is offered to the factory under the name
            // "PostLogout".
            if (ExceptionFactory != null)
            {
                // The same factory instance handles every endpoint; only the name argument tells
                // it which operation produced the response.
                Exception exception = ExceptionFactory("PostLogout", localVarResponse);
                // A non-null exception aborts the call; otherwise the response is returned
                // unchanged.
                if (exception != null) throw exception;
            }

            // The whole ApiResponse is returned; PostLogout keeps only its Data.
            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of SuccessRsp</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> PostLogoutAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // Forwards the request id, index and token; the awaited result is the full
            // ApiResponse.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> localVarResponse = await PostLogoutWithHttpInfoAsync(xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            // Only the deserialized SuccessRsp is handed back.
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (SuccessRsp)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp>> PostLogoutWithHttpInfoAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // The async path mirrors PostLogoutWithHttpInfo, including both authentication steps.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // Empty content-type list, as in the synchronous variant.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
            };

            // to determine the Content-Type header
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Header added only for a non-null selector result.
            if (localVarContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);
            }

            // Accept stays application/json.
            var localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // X-Request-ID is added only for a non-null Guid.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID));
            }

            // Same operation name as the synchronous logout call.
            localVarRequestOptions.Operation = "ClientsApi.PostLogout";
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (api_key) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // The API key is added first; the bearer step below only checks for an existing
                // Authorization header, not for x-api-key.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (bearer) required
            // bearer authentication required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // A missing or empty AccessToken sends no Authorization header, so the request
                // relies on the API key alone.
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp>("/logout", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // Runs after the awaited post completes; a cancellation that interrupts the post skips
            // this check.
            if (ExceptionFactory != null)
            {
                // Factory invoked with "PostLogout", matching the synchronous path.
                Exception exception = ExceptionFactory("PostLogout", localVarResponse);
                // A returned exception is thrown and faults the task.
                if (exception != null) throw exception;
            }

            // Completes the task with the full response.
            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier"></param>
        /// <param name="name"></param>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>StartPairingResponse</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Model.StartPairingResponse PostStartPairing(string clientAuthentifier, string name, Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Returns only the StartPairingResponse body. The argument checks for
            // clientAuthentifier and name happen in the WithHttpInfo method this delegates to.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.StartPairingResponse> localVarResponse = PostStartPairingWithHttpInfo(clientAuthentifier, name, xRequestID);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier"></param>
        /// <param name="name"></param>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of StartPairingResponse</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.StartPairingResponse> PostStartPairingWithHttpInfo(string clientAuthentifier, string name, Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // verify the required parameter 'clientAuthentifier' is set
            if (clientAuthentifier == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'clientAuthentifier' when calling ClientsApi->PostStartPairing");
            // verify the required parameter 'name' is set
            if (name == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'name' when calling ClientsApi->PostStartPairing");
            // The null checks above run before any options are built, so a null clientAuthentifier
            // or name throws ApiException with code 400 locally and no request is made. Empty
            // strings pass the checks and are sent.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // No body is set; both required values travel as query parameters instead.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
            };

            // to determine the Content-Type header
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Content-Type is added only for a non-null selector result.
            if (localVarContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);
            }

            // Accept asks for application/json.
            var localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // Each required value is converted by ParameterToMultiMap with its parameter name as
            // the key, and the result is added to QueryParameters. Because of the earlier checks,
            // neither value is null here.
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "clientAuthentifier", clientAuthentifier));
            // The second required value, name, is added the same way under the key "name".
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "name", name));
            // The optional request id header follows the query values; like them, it is only
            // collected on the options at this point.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID));
            }

            // Operation name shared with the asynchronous pairing call.
            localVarRequestOptions.Operation = "ClientsApi.PostStartPairing";
            // Caller's index recorded unchanged.
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (api_key) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // /startPairing sends only the API key and never an Authorization header, unlike
                // /logout and /unpair.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }

            // make the HTTP request
            var localVarResponse = this.Client.Post<Communication.REST.RestApi.v1_0_0.Generated.Model.StartPairingResponse>("/startPairing", localVarRequestOptions, this.Configuration);

            // Every response is offered to the factory under "PostStartPairing".
            if (ExceptionFactory != null)
            {
                // The factory decides from the response alone whether pairing failed.
                Exception exception = ExceptionFactory("PostStartPairing", localVarResponse);
                // A non-null exception is thrown, so the caller receives no StartPairingResponse.
                if (exception != null) throw exception;
            }

            // Full ApiResponse returned; PostStartPairing keeps only Data.
            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier"></param>
        /// <param name="name"></param>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of StartPairingResponse</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Model.StartPairingResponse> PostStartPairingAsync(string clientAuthentifier, string name, Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // Passes both required values, the optional id, the index and the token; the null
            // checks run inside the awaited method, so their ApiException surfaces through the
            // task.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.StartPairingResponse> localVarResponse = await PostStartPairingWithHttpInfoAsync(clientAuthentifier, name, xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            // Unwraps the StartPairingResponse body.
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="clientAuthentifier"></param>
        /// <param name="name"></param>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (StartPairingResponse)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.StartPairingResponse>> PostStartPairingWithHttpInfoAsync(string clientAuthentifier, string name, Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // verify the required parameter 'clientAuthentifier' is set
            if (clientAuthentifier == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'clientAuthentifier' when calling ClientsApi->PostStartPairing");
            // verify the required parameter 'name' is set
            if (name == null)
                throw new Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException(400, "Missing required parameter 'name' when calling ClientsApi->PostStartPairing");
            // Reached only after both required values passed the null checks above; the steps from
            // here on match the synchronous pairing call.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // Empty content-type list because no body is set.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
            };

            // to determine the Content-Type header
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Header added only for a non-null selector result.
            if (localVarContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);
            }

            // Accept stays application/json.
            var localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // The required clientAuthentifier is added as a query parameter, exactly as in the
            // synchronous variant.
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "clientAuthentifier", clientAuthentifier));
            // name is added the same way; empty strings pass through unchanged.
            localVarRequestOptions.QueryParameters.Add(Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToMultiMap("", "name", name));
            // The optional request id is sent only when present.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID));
            }

            // Same operation name as the synchronous pairing call.
            localVarRequestOptions.Operation = "ClientsApi.PostStartPairing";
            // The index is stored as given.
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (api_key) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // Only the API key is used for pairing; no bearer step follows.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<Communication.REST.RestApi.v1_0_0.Generated.Model.StartPairingResponse>("/startPairing", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // Runs only after the awaited post returns.
            if (ExceptionFactory != null)
            {
                // Factory called with "PostStartPairing".
                Exception exception = ExceptionFactory("PostStartPairing", localVarResponse);
                // A returned exception faults the task.
                if (exception != null) throw exception;
            }

            // The task completes with the full response.
            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>SuccessRsp</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp PostUnpair(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // Returns only the SuccessRsp body of the unpair response.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> localVarResponse = PostUnpairWithHttpInfo(xRequestID);
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <returns>ApiResponse of SuccessRsp</returns>
        public Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> PostUnpairWithHttpInfo(Guid? xRequestID = default(Guid?), int operationIndex = 0)
        {
            // A new options object per call, as in every endpoint here.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // No body is set for /unpair.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
            };

            // to determine the Content-Type header
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Content-Type is added only for a non-null selector result.
            if (localVarContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);
            }

            // Accept is application/json.
            var localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // Optional request id header.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID));
            }

            // Operation name shared with PostUnpairWithHttpInfoAsync.
            localVarRequestOptions.Operation = "ClientsApi.PostUnpair";
            // Caller's index stored unchanged.
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (api_key) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // Like /logout, /unpair may carry both the API key and a bearer token; each is
                // sent only if configured.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (bearer) required
            // bearer authentication required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // With AccessToken "abc" this adds "Bearer abc". An empty token leaves only the
                // API key, if one is configured.
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse = this.Client.Post<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp>("/unpair", localVarRequestOptions, this.Configuration);

            // The response is always passed to the factory under "PostUnpair".
            if (ExceptionFactory != null)
            {
                // The operation name lets a shared factory distinguish unpair from logout, which
                // returns the same SuccessRsp type.
                Exception exception = ExceptionFactory("PostUnpair", localVarResponse);
                // A non-null exception aborts the call before the response is returned.
                if (exception != null) throw exception;
            }

            // Full ApiResponse returned; PostUnpair unwraps Data.
            return localVarResponse;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of SuccessRsp</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> PostUnpairAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // Forwards the id, index and token to the WithHttpInfo async method.
            Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp> localVarResponse = await PostUnpairWithHttpInfoAsync(xRequestID, operationIndex, cancellationToken).ConfigureAwait(false);
            // Returns only the SuccessRsp body.
            return localVarResponse.Data;
        }

        /// <exception cref="Communication.REST.RestApi.v1_0_0.Generated.Client.ApiException">Thrown when fails to make API call</exception>
        /// <param name="xRequestID"> (optional)</param>
        /// <param name="operationIndex">Index associated with the operation.</param>
        /// <param name="cancellationToken">Cancellation Token to cancel the request.</param>
        /// <returns>Task of ApiResponse (SuccessRsp)</returns>
        public async System.Threading.Tasks.Task<Communication.REST.RestApi.v1_0_0.Generated.Client.ApiResponse<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp>> PostUnpairWithHttpInfoAsync(Guid? xRequestID = default(Guid?), int operationIndex = 0, System.Threading.CancellationToken cancellationToken = default(CancellationToken))
        {
            // The async unpair path repeats the synchronous steps, including both authentication
            // headers.
            Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions localVarRequestOptions = new Communication.REST.RestApi.v1_0_0.Generated.Client.RequestOptions();

            // Empty content-type list.
            String[] _contentTypes = new String[] {
            };

            // to determine the Accept header
            String[] _accepts = new String[] {
                    "application/json"
            };

            // to determine the Content-Type header
            var localVarContentType = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderContentType(_contentTypes);
            // Header only for a non-null selector result.
            if (localVarContentType != null)
            {
                localVarRequestOptions.HeaderParameters.Add("Content-Type", localVarContentType);
            }

            // Accept stays application/json.
            var localVarHttpHeaderAccept = Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.SelectHeaderAccept(_accepts);
            if (localVarHttpHeaderAccept != null)
                localVarRequestOptions.HeaderParameters.Add("Accept", localVarHttpHeaderAccept);

            // X-Request-ID only for a non-null Guid.
            if (xRequestID != null)
            {
                localVarRequestOptions.HeaderParameters.Add("X-Request-ID", Communication.REST.RestApi.v1_0_0.Generated.Client.ClientUtils.ParameterToString(xRequestID));
            }

            // Same operation name as the synchronous unpair call.
            localVarRequestOptions.Operation = "ClientsApi.PostUnpair";
            // Index stored as given.
            localVarRequestOptions.OperationIndex = operationIndex;

            // authentication (api_key) required
            if (!String.IsNullOrEmpty(this.Configuration.GetApiKeyWithPrefix("x-api-key")))
            {
                // API key first; the bearer step below does not depend on it.
                localVarRequestOptions.HeaderParameters.Add("x-api-key", this.Configuration.GetApiKeyWithPrefix("x-api-key"));
            }
            // authentication (bearer) required
            // bearer authentication required
            if (!String.IsNullOrEmpty(this.Configuration.AccessToken) && !localVarRequestOptions.HeaderParameters.ContainsKey("Authorization"))
            {
                // Added only when a token exists and Authorization is still absent, which holds
                // for these fresh options.
                localVarRequestOptions.HeaderParameters.Add("Authorization", "Bearer " + this.Configuration.AccessToken);
            }

            // make the HTTP request
            var localVarResponse = await this.AsynchronousClient.PostAsync<Communication.REST.RestApi.v1_0_0.Generated.Model.SuccessRsp>("/unpair", localVarRequestOptions, this.Configuration, cancellationToken).ConfigureAwait(false);

            // Checked after the awaited post; a cancelled post never reaches the factory.
            if (ExceptionFactory != null)
            {
                // Factory invoked with "PostUnpair".
                Exception exception = ExceptionFactory("PostUnpair", localVarResponse);
                // A returned exception is thrown and faults the task.
                if (exception != null) throw exception;
            }

            // The task completes with the full ApiResponse.
            return localVarResponse;
        }

    }
}
