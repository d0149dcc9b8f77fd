/*
 * Implements version 1.0.0 of the boiler REST API by turning each typed request into calls on
 * three generated REST clients (system, client and model endpoints) and turning their replies back
 * into typed responses. Every public ProcessRequest hands a local Internal function to the base
 * ExecuteRequest, and inside it the async client calls are blocked on with
 * GetAwaiter().GetResult(). Model-endpoint requests all follow one pipeline: build a protocol
 * message, serialize it, wrap it in a ModelApiMessage, post it, deserialize the reply and let the
 * message interpreter produce a Result. The clients share one Configuration that
 * UpdateConfigurationInternal rebuilds from ApiConfiguration, and the Lazy clients read it when
 * they are first created. A null reply object from any client call is reported as
 * ConnectionProblem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Common;
using Common.Localization;
using Common.Util;
using Communication.Common.Api;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Client;
using Communication.Common.Data;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Exceptions;
using Communication.Common.Service;
using Communication.Common.Values;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.RestApi.v1_0_0.Generated.Api;
using Communication.REST.RestApi.v1_0_0.Generated.Client;
using Communication.REST.RestApi.v1_0_0.Generated.Model;
using Communication.REST.Utils;
using Communication.REST.WebSocket;
using GalaSoft.MvvmLight.Ioc;
using Version = System.Version;
using DataVersion = Communication.Common.Data.Version;
using LoginResponse = Communication.Common.Api.Requests.Login.LoginResponse;

namespace Communication.REST.RestApi.v1_0_0
{
    internal sealed class RestApiImpl : AbstractRestApi
    {
        #region Constants

        /// <summary>
        /// The three constants make up the Version property, so this class reports itself as 1.0.0
        /// (major 1, minor 0, build 0, no revision).
        /// </summary>
        private const int VERSION_MAJOR = 1;
        private const int VERSION_MINOR = 0;
        private const int VERSION_BUILD = 0;

        /// <summary>
        /// Name of the API key in the header of REST requests
        /// </summary>
        private const string X_API_KEY_NAME = "x-api-key";

        /// <summary>
        /// Decrypted with AesOperation during pairing, and the result is sent as the username to
        /// the start-pairing endpoint.
        /// </summary>
        private const string AUTHENTICATOR_ID = "AUTHENTICATOR_ID_PLACEHOLDER";
        /// <summary>
        /// Matches strings that begin with three dot-separated numbers followed by "-rc" and
        /// digits, such as "1.4.2-rc3". Only the start is anchored, so text after the rc number
        /// does not stop a match.
        /// </summary>
        private const string RC_VERSION_STRING_MATCH = "^\\d+\\.\\d+\\.\\d+-rc\\d+";

        #endregion

        #region Fields

        /// <summary>
        /// Generated-client configuration built from the latest ApiConfiguration. Each update
        /// replaces it with a new object rather than changing it, and the Lazy factories read
        /// whatever it holds when a client is first created.
        /// </summary>
        private Configuration _restApiConfiguration;

        /// <summary>
        /// Each client is created on the first access to Value and takes the current
        /// _restApiConfiguration. After that, a configuration change reaches it only through the
        /// explicit reassignment in UpdateConfigurationInternal.
        /// </summary>
        private readonly Lazy<ISystemApi> _systemRestApi;
        private readonly Lazy<IClientsApi> _clientRestApi;
        private readonly Lazy<IModelApiApi> _modelRestApi;

        #endregion

        #region Constructors

        /// <summary>
        /// Only the Lazy wrappers are built here. No generated client and no configuration exist
        /// until a configuration update and a request that touches Value have happened.
        /// </summary>
        public RestApiImpl(State.Context context)
            : base(context)
        {
            // Create REST API for API 1.0.0:
            _systemRestApi = new Lazy<ISystemApi>(() => new SystemApi(_restApiConfiguration));
            _clientRestApi = new Lazy<IClientsApi>(() => new ClientsApi(_restApiConfiguration));
            _modelRestApi = new Lazy<IModelApiApi>(() => new ModelApiApi(_restApiConfiguration));
        }

        #endregion

        #region Overrides of AbstractRestApi

        /// <summary>
        /// Fixed at 1.0.0 from the constants and set once by the property initializer. It has no
        /// setter.
        /// </summary>
        public override Version Version
        {
            get;
        } = new Version(VERSION_MAJOR, VERSION_MINOR, VERSION_BUILD);

        /// <summary>
        /// Builds a new generated configuration and assigns it to those clients that already exist.
        /// Clients not yet created pick it up from the field when their Lazy factory runs.
        /// </summary>
        protected override void UpdateConfigurationInternal(ApiConfiguration configuration)
        {
            // Clears the validation callback on the old configuration before it is dropped. The
            // old object then no longer refers to the context's certificate validator if a client
            // still holds it.
            if (_restApiConfiguration != null)
            {
                _restApiConfiguration.RemoteCertificateValidationCallback = null;
            }

            _restApiConfiguration = ConvertConfiguration(configuration);

            // API configuration must be set after server certificate fingerprint was set by authentication!
            if (_systemRestApi.IsValueCreated)
            {
                _systemRestApi.Value.Configuration = _restApiConfiguration;
            }

            if (_clientRestApi.IsValueCreated)
            {
                _clientRestApi.Value.Configuration = _restApiConfiguration;
            }

            if (_modelRestApi.IsValueCreated)
            {
                _modelRestApi.Value.Configuration = _restApiConfiguration;
            }
        }

        /// <summary>
        /// Returns true only for the seventeen features named in the case labels: error logs, error
        /// acknowledge, system time, system configuration, installed plants, profile and holiday
        /// settings, templates, the IBN login check and WiFi reset. The default branch returns
        /// false for every other enum value.
        /// </summary>
        public override bool IsFeatureSupported(IBoilerApi.ApiFeature feature)
        {
            switch (feature)
            {
                case IBoilerApi.ApiFeature.GetErrorLogs:
                case IBoilerApi.ApiFeature.AcknowledgeError:
                case IBoilerApi.ApiFeature.GetSystemTime:
                case IBoilerApi.ApiFeature.SetSystemTime:
                case IBoilerApi.ApiFeature.GetSystemConfiguration:
                case IBoilerApi.ApiFeature.SetSystemConfiguration:
                case IBoilerApi.ApiFeature.GetInstalledPlants:
                case IBoilerApi.ApiFeature.SetInstalledPlants:
                case IBoilerApi.ApiFeature.GetMaxNumberOfProfilesAndHolidaysRequest:
                case IBoilerApi.ApiFeature.SetProfileConfigurationRequest:
                case IBoilerApi.ApiFeature.GetProfileConfigurationRequest:
                case IBoilerApi.ApiFeature.SetHolidaysConfigurationRequest:
                case IBoilerApi.ApiFeature.GetHolidaysConfigurationRequest:
                case IBoilerApi.ApiFeature.GetProfileTemplatesRequest:
                case IBoilerApi.ApiFeature.GetHolidayTemplatesRequest:
                case IBoilerApi.ApiFeature.IBNCheckLogin:
                case IBoilerApi.ApiFeature.WifiReset:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps an ApiException from the generated client to a StatusCode and a two-line log text.
        /// Any other exception type returns false with a default status code and a null message.
        /// </summary>
        protected override bool TryHandleApiException(Exception ex, out StatusCode errorCode, out string logMessage)
        {
            if (ex is not ApiException apiException)
            {
                errorCode = default;
                logMessage = null;

                return false;
            }

            // A null message is replaced by an empty string, so the Contains check and the log
            // text below work on a non-null value.
            string apiExeceptionMessage = apiException.Message ?? string.Empty;
            // ErrorCode holds the HTTP status as an int. For example, 401 becomes NotLoggedIn, 403
            // becomes ForbiddenApi and 504 becomes Timeout, while an unlisted code such as 500 or
            // 404 falls to UnknownError.
            switch ((HttpStatusCode) apiException.ErrorCode)
            {
                case (HttpStatusCode) 0: // Used to be `WebExceptionStatus.Timeout`...Caused by our RemoteCertificateValidationCallback being invoked on HttpClient timeouts...
                    // Code 0 carries no HTTP status, so the message text is the only way to tell a
                    // client timeout apart from other failures. Any other message with code 0 is
                    // UnknownError.
                    if (apiExeceptionMessage.Contains("HttpClient.Timeout"))
                    {
                        errorCode = StatusCode.Timeout;
                    }
                    else
                    {
                        errorCode = StatusCode.UnknownError;
                    }

                    break;

                // An ApiException that carries 200 is still mapped to Success, although it is
                // logged like the others.
                case HttpStatusCode.OK:
                    errorCode = StatusCode.Success;
                    break;

                case HttpStatusCode.BadRequest:
                    errorCode = StatusCode.BadRequest;
                    break;

                case HttpStatusCode.Unauthorized:
                    errorCode = StatusCode.NotLoggedIn;
                    break;

                case HttpStatusCode.Forbidden:
                    errorCode = StatusCode.ForbiddenApi;
                    break;

                case HttpStatusCode.GatewayTimeout: // Used to be `WebExceptionStatus.Timeout`...Caused by our Request-Timeout implemented through Polly...
                    errorCode = StatusCode.Timeout;
                    break;

                default:
                    errorCode = StatusCode.UnknownError;
                    break;
            }

            // Builds the log text in the form "API exception (HTTP code 401): <message>" followed
            // by "Error content: <content>" on the next line. A null ErrorContent gives an empty
            // second value.
            var logMessageBuild = new StringBuilder();
            logMessageBuild.Append("API exception (HTTP code ");
            logMessageBuild.Append(apiException.ErrorCode);
            logMessageBuild.Append("): ");
            logMessageBuild.AppendLine(apiExeceptionMessage);
            logMessageBuild.Append("Error content: ");
            logMessageBuild.AppendLine(apiException.ErrorContent?.ToString() ?? string.Empty);

            logMessage = logMessageBuild.ToString();

            return true;
        }

        #endregion

        #region Requests

        #region System & Meta

        /// <summary>
        /// Reads the device's version set and parses four versions from it. The first field that
        /// cannot be parsed logs a fatal message and fails the whole request with RequestFailed.
        /// </summary>
        public override GetSystemVersionsResponse ProcessRequest(GetSystemVersionsRequest request)
        {
            return ExecuteRequest<GetSystemVersionsRequest, GetSystemVersionsResponse>(Internal, request);

            GetSystemVersionsResponse Internal(GetSystemVersionsRequest getSysVersionsRequest)
            {
                ModelVersion versions = _systemRestApi.Value.GetVersionsAsync(correlationId: Guid.NewGuid(), cancellationToken: getSysVersionsRequest.CancellationToken).GetAwaiter().GetResult();

                // A null DTO means the call gave nothing usable, which is treated as a connection
                // problem rather than a parse failure.
                if (versions == null)
                {
                    return new GetSystemVersionsResponse(StatusCode.ConnectionProblem);
                }

                Version restApiVersion = null;
                Version modelApiVersion = null;
                Version uiStructureVersion = null;

                string versionCleaned = versions.SoftwareVersion;

                // Remove leading 'v', if it exists...
                if (versionCleaned.StartsWith("v", StringComparison.InvariantCultureIgnoreCase))
                {
                    versionCleaned = versionCleaned.Remove(startIndex: 0, count: 1);
                }

                if (Regex.IsMatch(versionCleaned, RC_VERSION_STRING_MATCH))
                {
                    // Replace swaps every "-rc" in the string, not only the one the pattern
                    // matched at the start.
                    versionCleaned = versionCleaned.Replace(oldValue: "-rc", newValue: ".");
                }

                Version softwareVersion;

                // These two literal values are accepted and stored as version 0.0.0 instead of
                // failing the request. The comparison is exact and case-sensitive.
                if (versionCleaned == "undefined" || versionCleaned == "X.X.X")
                {
                    softwareVersion = new Version(major: 0, minor: 0, build: 0);
                }
                else if (!Version.TryParse(versionCleaned, out softwareVersion))
                {
                    Logger.Fatal($"[{nameof(RestApiImpl)}].{nameof(GetSystemVersionsRequest)}] Failed to parse software version ('{versions.SoftwareVersion}')!");
                    return new GetSystemVersionsResponse(StatusCode.RequestFailed);
                }

                // The other three versions are parsed as received, with no v-prefix or rc
                // handling, so a value like "v1.0.0" here fails with RequestFailed.
                if (!Version.TryParse(versions.RestApiVersion, out restApiVersion))
                {
                    Logger.Fatal($"[{nameof(RestApiImpl)}].{nameof(GetSystemVersionsRequest)}] Failed to parse REST API version ('{versions.RestApiVersion}')!");
                    return new GetSystemVersionsResponse(StatusCode.RequestFailed);
                }
                else
                {
                    // The model API and UI structure checks are nested in the else branch, and
                    // each returns at once on failure. The first bad field therefore decides which
                    // fatal message is logged.
                    if (!Version.TryParse(versions.ModelApiVersion, out modelApiVersion))
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}].{nameof(GetSystemVersionsRequest)}] Failed to parse model API protocol version ('{versions.ModelApiVersion}')!");
                        return new GetSystemVersionsResponse(StatusCode.RequestFailed);
                    }

                    if (!Version.TryParse(versions.UiStructureVersion, out uiStructureVersion))
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}].{nameof(GetSystemVersionsRequest)}] Failed to parse model API data (UiStructure) version ('{versions.UiStructureVersion}')!");
                        return new GetSystemVersionsResponse(StatusCode.RequestFailed);
                    }
                }

                // All four versions are non-null at this point, because each parse path either
                // produced a Version or returned early.
                return new GetSystemVersionsResponse(softwareVersion, restApiVersion, modelApiVersion, uiStructureVersion);
            }
        }

        /// <summary>
        /// Reads the device ID and the facility ID. A blank device ID only produces a warning,
        /// while the facility ID must be present and parse as a long.
        /// </summary>
        public override GetDeviceIdResponse ProcessRequest(GetDeviceIdRequest request)
        {
            return ExecuteRequest<GetDeviceIdRequest, GetDeviceIdResponse>(Internal, request);

            GetDeviceIdResponse Internal(GetDeviceIdRequest getDeviceIdRequest)
            {
                DeviceId deviceId = _systemRestApi.Value.GetDeviceIdAsync(correlationId: Guid.NewGuid(), cancellationToken: getDeviceIdRequest.CancellationToken).GetAwaiter().GetResult();

                if (deviceId == null)
                {
                    return new GetDeviceIdResponse(StatusCode.ConnectionProblem);
                }

                string varDeviceId = deviceId.VarDeviceId;
                string facilityId = deviceId.FacilityId;
                if (string.IsNullOrWhiteSpace(varDeviceId))
                {
                    Logger.Warn("[RestApiImpl.GetDeviceIdRequest] Received a device ID which is null or empty.");
                }

                // A blank facility ID is reported as IbnError, which keeps it apart from the
                // RequestFailed case used for a facility ID that is present but not numeric.
                if (string.IsNullOrWhiteSpace(facilityId))
                {
                    Logger.Warn("[RestApiImpl.GetDeviceIdRequest] Received a facility ID which is null or empty. The device needs to be unlocked with an IBN code.");
                    return new GetDeviceIdResponse(StatusCode.IbnError);
                }

                // Parsing uses the invariant culture and NumberStyles.Integer, which allows
                // surrounding whitespace and a leading sign. For example, "004711" yields 4711,
                // while "12a" or a number beyond the long range fails.
                if (!long.TryParse(facilityId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long facilityIdConverted))
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetDeviceIdRequest)}] Facility ID '{facilityId}' could not be parsed as long!");
                    return new GetDeviceIdResponse(StatusCode.RequestFailed);
                }

                return new GetDeviceIdResponse(varDeviceId, facilityIdConverted);
            }
        }

        #endregion

        #region Client

        /// <summary>
        /// Pairing must end with both the server's SSL certificate and a newly issued API key. The
        /// response carries the two together, and a missing certificate stops the request before
        /// the pairing call is sent.
        /// </summary>
        public override PairDeviceResponse ProcessRequest(PairDeviceRequest request)
        {
            return ExecuteRequest<PairDeviceRequest, PairDeviceResponse>(Internal, request);

            PairDeviceResponse Internal(PairDeviceRequest pairRequest)
            {
                // The decrypted AUTHENTICATOR_ID becomes the username argument of
                // PostStartPairingAsync below.
                string username = AesOperation.DecryptString(AUTHENTICATOR_ID, "");

                // Use app title + machine name as "API client" name
                ILocalizedTexts localization = SimpleIoc.Default.GetInstance<ILocalizedTexts>();
                string machineName = Environment.MachineName;
                if (string.IsNullOrWhiteSpace(machineName))
                {
                    machineName = localization.TXT_UNKNOWN;
                }

                string clientName = $"{localization.APP_TITLE} ({machineName})";

                X509Certificate2 sslCertificate;
                // Only GetSslCertificateException is caught. On Windows 8 or older the user is
                // shown the outdated-Windows pairing failure and WindowsVersionOutdated is
                // returned, while newer versions fall through with a null certificate and end as
                // ConnectionProblem below.
                try
                {
                    sslCertificate = SslUtil.GetSslCertificate(Context, pairRequest.ConnectArguments, true, Logger);
                }
                catch (GetSslCertificateException ex)
                {
                    sslCertificate = null;

                    if (ex.WindowsVersion <= WindowsVersion.Win8)
                    {
                        Logger.Warn($"[{nameof(RestApiImpl)}.{nameof(PairDeviceRequest)}] Outdated windows version: {ex.WindowsVersion} ({Environment.OSVersion.Version})");

                        IUserInputService userInputService = SimpleIoc.Default.GetInstance<IUserInputService>();
                        // Blocks until the user input task completes, so the pairing response is
                        // returned only after that interaction finishes.
                        userInputService.ShowPairingFailedOutdatedWindowsAsync(pairRequest.ConnectArguments, ex).GetAwaiter().GetResult();

                        return new PairDeviceResponse(StatusCode.WindowsVersionOutdated);
                    }
                }

                if (sslCertificate == null)
                {
                    Logger.Error("[RestApiImpl.PairDeviceRequest] Failed to get target SSL certificate.");
                    return new PairDeviceResponse(StatusCode.ConnectionProblem);
                }

                // The start-pairing call runs only after a certificate was obtained, and it uses
                // the username and client name built above.
                StartPairingResponse response = _clientRestApi.Value.PostStartPairingAsync(username: username, clientName: clientName, correlationId: Guid.NewGuid(), cancellationToken: pairRequest.CancellationToken).GetAwaiter().GetResult();

                if (response == null)
                {
                    return new PairDeviceResponse(StatusCode.ConnectionProblem);
                }

                Guid generatedKey = response.XApiKey;
                // A default Guid counts as no key delivered and fails the request. A real key is
                // passed on as Guid.ToString(), the hyphenated 36-character form.
                if (generatedKey == default)
                {
                    Logger.Fatal("[RestApiImpl.PairDeviceRequest] Received API key was null or empty.");
                    return new PairDeviceResponse(StatusCode.RequestFailed);
                }

                return new PairDeviceResponse(generatedKey.ToString(), sslCertificate);
            }
        }

        /// <summary>
        /// Obtains a bearer token and the WebSocket port from the client login endpoint. A blank or
        /// whitespace token is treated as RequestFailed even though the call itself returned a
        /// reply.
        /// </summary>
        public override RestClientLoginResponse ProcessRequest(RestClientLoginRequest request)
        {
            return ExecuteRequest<RestClientLoginRequest, RestClientLoginResponse>(Internal, request);

            RestClientLoginResponse Internal(RestClientLoginRequest clientLoginRequest)
            {
                Generated.Model.LoginResponse response = _clientRestApi.Value.PostLoginAsync(correlationId: Guid.NewGuid(), cancellationToken: clientLoginRequest.CancellationToken).GetAwaiter().GetResult();

                if (response == null)
                {
                    return new RestClientLoginResponse(StatusCode.ConnectionProblem);
                }

                if (string.IsNullOrWhiteSpace(response.BearerToken))
                {
                    Logger.Fatal("[RestApiImpl].RestClientLoginRequest] Received an empty token!");
                    return new RestClientLoginResponse(StatusCode.RequestFailed);
                }

                // The endpoint info pairs the port from the login reply with the flag true, and
                // the token is passed along for later authorized calls.
                return new RestClientLoginResponse(new WebSocketEndpointInfo(response.WebsocketPort, true), response.BearerToken);
            }
        }

        /// <summary>
        /// Any non-null reply object from the logout endpoint counts as success. Its content is
        /// never inspected.
        /// </summary>
        public override RestClientLogoutResponse ProcessRequest(RestClientLogoutRequest request)
        {
            return ExecuteRequest<RestClientLogoutRequest, RestClientLogoutResponse>(Internal, request);

            RestClientLogoutResponse Internal(RestClientLogoutRequest clientLogoutRequest)
            {
                object response = _clientRestApi.Value.PostLogoutAsync(correlationId: Guid.NewGuid(), cancellationToken: clientLogoutRequest.CancellationToken).GetAwaiter().GetResult();

                if (response == null)
                {
                    return new RestClientLogoutResponse(StatusCode.ConnectionProblem);
                }

                return new RestClientLogoutResponse(StatusCode.Success);
            }
        }

        #endregion

        #region Model API View Assets

        /// <summary>
        /// Requests the UI structure over the model endpoint and interprets it against the cached
        /// language file entries. The structure is then validated for a facility ID before it is
        /// returned.
        /// </summary>
        public override GetUiStructureResponse ProcessRequest(GetUiStructureRequest request)
        {
            return ExecuteRequest<GetUiStructureRequest, GetUiStructureResponse>(Internal, request);

            GetUiStructureResponse Internal(GetUiStructureRequest getUiStructureRequest)
            {
                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(getUiStructureRequest)))
                {
                    return new GetUiStructureResponse(StatusCode.UnexpectedError);
                }

                IModelApiMessage getUiStructureMessage = modelApi.MessageBuilder.BuildGetUiStructureMessage();

                var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(getUiStructureMessage));

                ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: getUiStructureRequest.CancellationToken).GetAwaiter().GetResult();
                string message = responseObj?.Message;
                if (message == null)
                {
                    return new GetUiStructureResponse(StatusCode.ConnectionProblem);
                }

                UiStructure uiStructure;
                Result result = null;
                try
                {
                    IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);

                    // Texts referenced by the UI structure are resolved against the language file
                    // entries held in the context cache at this moment.
                    IReadOnlyDictionary<TextId, string> languageFileEntries = Context.Cache.GetLanguageFileCache();

                    result = modelApi.MessageInterpreter.GetUiStructure(
                            parsedMessage,
                            languageFileEntries,
                            out uiStructure
                        );

                    if (result.ResultCode != ResultCode.Success)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetUiStructureRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                        return new GetUiStructureResponse(result.GetStatus()).ApplyResult(result);
                    }
                }
                catch (TemplateParserException ex)
                {
                    Logger.Fatal($"[RestApiImpl.GetUiStructureRequest] Parsing the UI structure failed!", ex);

                    return new GetUiStructureResponse(StatusCode.RequestFailed);
                }

                // Missing or empty initial values only produce a warning, and the structure is
                // still returned.
                if (uiStructure.InitialValues == null || uiStructure.InitialValues.Count == 0)
                {
                    Logger.Warn("[RestApiImpl.GetUiStructureRequest] No initial values received.");
                }

                // A structure without a facility ID is rejected with a ConnectResultCode rather
                // than a StatusCode, so callers can tell this case apart from transport errors.
                if (string.IsNullOrWhiteSpace(uiStructure.FacilityId))
                {
                    Logger.Error($"[RestApiImpl.GetUiStructureRequest] Facility ID was null or empty!");
                    return new GetUiStructureResponse(ConnectResultCode.InvalidServerFacilityId);
                }

                return new GetUiStructureResponse(uiStructure).ApplyResult(result);
            }
        }

        /// <summary>
        /// Changes the device user through a change-user model message. The credentials must be
        /// null, a password-based permission change, or an already-logged-in permission change
        /// while Context.CurrentUser is set.
        /// </summary>
        public override LoginResponse ProcessRequest(LoginRequest request)
        {
            return ExecuteRequest<LoginRequest, LoginResponse>(Internal, request);

            LoginResponse Internal(LoginRequest loginRequest)
            {
                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(LoginRequest)))
                {
                    return new LoginResponse(StatusCode.UnexpectedError);
                }

                User currentUser = Context.CurrentUser;
                LoginCredentials credentials = request.Credentials;
                // Null credentials pass this check and reach BuildChangeUserMessage unchanged,
                // which is the same input LogoutRequest sends.
                bool isSupportedCredentials = credentials == null
                    || credentials.Type == LoginCredentials.CredentialsType.ChangePermissionWithPassword
                    || (credentials.Type == LoginCredentials.CredentialsType.ChangePermissionWithAlreadyLoggedInUser && currentUser != null);
                // This branch is reached only with non-null credentials, because null credentials
                // are always supported. The two branches differ only in their log text, and both
                // answer LoginFailureReason.Unknown.
                if (!isSupportedCredentials)
                {
                    if (request.Credentials.Type == LoginCredentials.CredentialsType.ChangePermissionWithAlreadyLoggedInUser && currentUser == null)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(LoginRequest)}] Cannot use credentials of type {request.Credentials.Type} if no user is logged in yet.");
                    }
                    else
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(LoginRequest)}] Unsupported credentials of type: {request.Credentials.Type}");
                    }

                    return new LoginResponse(LoginFailureReason.Unknown);
                }

                IModelApiMessage changeUserMessage = modelApi.MessageBuilder.BuildChangeUserMessage(request.Credentials);

                var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(changeUserMessage));

                ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: loginRequest.CancellationToken).GetAwaiter().GetResult();
                string message = responseObj?.Message;
                if (message == null)
                {
                    return new LoginResponse(StatusCode.ConnectionProblem);
                }

                IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
                // The interpreter supplies both the resulting user and a failure reason. The
                // reason is used only when the Result is not Success.
                Result result = modelApi.MessageInterpreter.GetChangedUser(parsedMessage, out User changedUser, out LoginFailureReason failureReason);
                if (result.ResultCode != ResultCode.Success)
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(LoginRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}; FailureReason: {failureReason}");

                    // A non-default failure reason is more specific than RequestFailed, so it is
                    // preferred. Both paths attach the Result.
                    if (failureReason != default)
                    {
                        return new LoginResponse(failureReason).ApplyResult(result);
                    }

                    return new LoginResponse(StatusCode.RequestFailed).ApplyResult(result);
                }

                // ReSharper disable once ConvertIfStatementToSwitchStatement
                if (request.Credentials is ChangePermissionAlreadyLoggedInCredentials alreadyLoggedInCredentials)
                {
                    // Sadly we don't get an updated username from the logoff-call that is only used in ChangePermissionAlreadyLoggedIn...
                    // So we need to update the "current user", with the permission which got requested to...
                    changedUser = new User(currentUser, alreadyLoggedInCredentials.RequestedPermission);
                    Logger.Info($"[{nameof(RestApiImpl)}.{nameof(LoginRequest)}] Changed user role to {changedUser.CurrentPermission}.");
                }

                // The context user is updated and forcing is handled only on the success path,
                // after the already-logged-in case has replaced the user.
                UpdateUserAndDeactivateForcingIfNecessary(changedUser);
                return new LoginResponse(changedUser).ApplyResult(result);
            }
        }

        public override LogoutResponse ProcessRequest(LogoutRequest request)
        {
            return ExecuteRequest<LogoutRequest, LogoutResponse>(Internal, request);

            LogoutResponse Internal(LogoutRequest logoutRequest)
            {
                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(LogoutRequest)))
                {
                    return new LogoutResponse(StatusCode.UnexpectedError);
                }

                // Hard-code to logout, because all other LoginCredentials types require an already logged in user...
                IModelApiMessage changeUserMessage = modelApi.MessageBuilder.BuildChangeUserMessage(credentials: null);

                var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(changeUserMessage));

                ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: logoutRequest.CancellationToken).GetAwaiter().GetResult();
                string message = responseObj?.Message;
                if (message == null)
                {
                    return new LogoutResponse(StatusCode.ConnectionProblem);
                }

                IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
                Result result = modelApi.MessageInterpreter.GetChangedUser(parsedMessage, out User changedUser, out _);
                // A non-Success result is only logged. The user update below still runs with
                // whatever user the interpreter returned, and the LogoutResponse carries the
                // Result instead of a failure status.
                if (result.ResultCode != ResultCode.Success)
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(LogoutRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                }

                UpdateUserAndDeactivateForcingIfNecessary(changedUser);
                return new LogoutResponse().ApplyResult(result);
            }
        }

        /// <summary>
        /// Reads values by ID over the model endpoint, publishes non-empty results to the data
        /// service and returns them with the interpreter's Result.
        /// </summary>
        public override GetValuesResponse ProcessRequest(GetValuesRequest request)
        {
            return ExecuteRequest<GetValuesRequest, GetValuesResponse>(Internal, request);

            GetValuesResponse Internal(GetValuesRequest getValuesRequest)
            {
                // A null or empty ID list returns an empty successful list at once, without
                // checking the model API or contacting the device.
                if (request.ValueIds == null || request.ValueIds.Count == 0)
                {
                    Logger.Warn("[RestApiImpl.GetValuesRequest] Tried to send request without any value IDs.");
                    return new GetValuesResponse(new List<IValue>(0));
                }

                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(GetValuesRequest)))
                {
                    return new GetValuesResponse(StatusCode.UnexpectedError);
                }

                IReadOnlyList<string> valueIds;
                // When the protocol's DTO converter implements IProtocolValueIdExchange, the
                // requested IDs are translated into its dynamic IDs before sending. Otherwise they
                // are sent as given.
                if (modelApi.DtoConverter is IProtocolValueIdExchange valueIdExchange)
                {
                    valueIds = valueIdExchange.GetDynamicValueIds(getValuesRequest.ValueIds);
                }
                else
                {
                    valueIds = getValuesRequest.ValueIds;
                }

                IModelApiMessage setValueMessage = modelApi.MessageBuilder.BuildGetValuesMessage(valueIds);

                var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(setValueMessage));

                ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: getValuesRequest.CancellationToken).GetAwaiter().GetResult();
                string message = responseObj?.Message;
                if (message == null)
                {
                    return new GetValuesResponse(StatusCode.ConnectionProblem);
                }

                IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
                Result result = modelApi.MessageInterpreter.GetValues(parsedMessage, out IReadOnlyList<IValue> valueResults);
                if (result.ResultCode != ResultCode.Success)
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetValuesRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                    return new GetValuesResponse(result.GetStatus()).ApplyResult(result);
                }

                // Only a non-empty result set is pushed to the data service. A null DataService is
                // skipped through the null-conditional call.
                if (valueResults != null && valueResults.Count > 0)
                {
                    Context.DataService?.Notify(valueResults);
                }

                return new GetValuesResponse(valueResults).ApplyResult(result);
            }
        }

        /// <summary>
        /// Writes one value. On success it echoes the requested value with the changed flag true,
        /// rather than a value read back from the device.
        /// </summary>
        public override SetValueResponse ProcessRequest(SetValueRequest request)
        {
            return ExecuteRequest<SetValueRequest, SetValueResponse>(Internal, request);

            SetValueResponse Internal(SetValueRequest setValueRequest)
            {
                // A null value is rejected as BadRequest before the model API is checked, so this
                // case never reaches the device.
                if (request.NewValue == null)
                {
                    Logger.Error("[RestApiImpl.SetValueRequest] Value was null.");
                    return new SetValueResponse(StatusCode.BadRequest);
                }

                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(SetValueRequest)))
                {
                    return new SetValueResponse(StatusCode.UnexpectedError);
                }

                IModelApiMessage setValueMessage = modelApi.MessageBuilder.BuildSetValueMessage(setValueRequest.NewValue);

                var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(setValueMessage));

                ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: setValueRequest.CancellationToken).GetAwaiter().GetResult();
                string message = responseObj?.Message;
                if (message == null)
                {
                    return new SetValueResponse(StatusCode.ConnectionProblem);
                }

                IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);

                // The interpreter checks the reply against the message that was sent, which is why
                // setValueMessage is kept rather than discarded after serialization.
                Result result = modelApi.MessageInterpreter.VerifySetValuesResponse(parsedMessage, setValueMessage);

                if (result.ResultCode != ResultCode.Success)
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetValuesRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                    return new SetValueResponse(result.GetStatus()).ApplyResult(result);
                }

                return new SetValueResponse(setValueRequest.NewValue, true).ApplyResult(result);
            }
        }

        /// <summary>
        /// Stores the forcing flag in the shared context. Turning forcing off also asks the device
        /// to reset forced values.
        /// </summary>
        public override EnableForcingResponse ProcessRequest(EnableForcingRequest request)
        {
            return ExecuteRequest<EnableForcingRequest, EnableForcingResponse>(Internal, request);

            EnableForcingResponse Internal(EnableForcingRequest enableForcingRequest)
            {
                bool enable = enableForcingRequest.ActivateForcing;
                // The flag is set before the reset request, so ForceValueRequest is refused from
                // this point on even if the reset fails. The reset's returned status does not
                // change the response, which reports only the requested flag.
                Context.IsForcingEnabled = enable;

                if (!enable)
                {
                    RequestResetForcedValues();
                }

                return new EnableForcingResponse(enable);
            }
        }

        /// <summary>
        /// Forcing a value is a SetValueRequest gated by the context flag. While forcing is off,
        /// ForbiddenApi is returned without contacting the device.
        /// </summary>
        public override ForceValueResponse ProcessRequest(ForceValueRequest request)
        {
            return ExecuteRequest<ForceValueRequest, ForceValueResponse>(Internal, request);

            ForceValueResponse Internal(ForceValueRequest forceValueRequest)
            {
                if (!Context.IsForcingEnabled)
                {
                    Logger.Error("[RestApiImpl.ForceValueRequest] Forcing was disabled.");
                    return new ForceValueResponse(StatusCode.ForbiddenApi);
                }

                // Builds the set request from request.NewValue and passes on this request's
                // cancellation token, so cancelling the force also cancels the inner set.
                var setValueRequest = new SetValueRequest(request.NewValue, cancellationToken: forceValueRequest.CancellationToken);
                // Calls the public ProcessRequest, so the set request runs its own ExecuteRequest
                // wrapping nested inside this one.
                SetValueResponse response = ProcessRequest(setValueRequest);

                if (response.WasSuccessful)
                {
                    // Success copies the value and changed flag from the set response. A failure
                    // passes on only its StatusCode, not its Result.
                    return new ForceValueResponse(response.Value, response.Changed);
                }

                return new ForceValueResponse(response.StatusCode);
            }
        }

        #endregion

        #region Device Boiler Specific

        /// <summary>
        /// Fetches a language file over the model endpoint and tries fallback languages until one
        /// yields a non-empty file.
        /// </summary>
        public override GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request)
        {
            return ExecuteRequest<GetLanguageFileRequest, GetLanguageFileResponse>(Internal, request);

            GetLanguageFileResponse Internal(GetLanguageFileRequest languageFileRequest)
            {
                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(GetLanguageFileRequest)))
                {
                    return new GetLanguageFileResponse(StatusCode.UnexpectedError);
                }

                const int MAX_LANGUAGE_FILE_REQUEST = 3;
                Result result = null;
                // Attempt 0 uses the requested language, attempt 1 uses Language.Unknown and
                // attempt 2 uses Language.En. The first successful non-empty file ends the loop,
                // so at most three requests are sent.
                for (int tryCount = 0; tryCount < MAX_LANGUAGE_FILE_REQUEST; tryCount++)
                {
                    // Always use at least english as fall-back language...
                    Language language;
                    switch (tryCount)
                    {
                        case 1: language = Language.Unknown; break;
                        case 2: language = Language.En; break;
                        default: language = languageFileRequest.Language; break;
                    }

                    IModelApiMessage getLanguageFileMessage = modelApi.MessageBuilder.BuildGetLanguageFileMessage(language);

                    var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(getLanguageFileMessage));

                    Logger.Debug($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] Requesting language file: {language}");
                    ModelApiMessage responseObj;
                    try
                    {
                        // This call uses the outer request's token rather than the local
                        // parameter. Both refer to the request passed to ExecuteRequest.
                        responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: request.CancellationToken).GetAwaiter().GetResult();
                    }
                    catch (ApiException ex)
                    {
                        // An ApiException here moves on to the next language instead of failing
                        // the request. Other exception types are not caught.
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] API exception thrown. Code: {ex.ErrorCode}");

                        continue;
                    }

                    // A null reply object ends all attempts at once with ConnectionProblem,
                    // whereas an empty message only moves on to the next language.
                    if (responseObj == null)
                    {
                        return new GetLanguageFileResponse(StatusCode.ConnectionProblem);
                    }

                    string message = responseObj.Message;
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        Logger.Error("[RestApiImpl.GetLanguageFileRequest] Response was empty.");
                        continue;
                    }

                    IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
                    result = modelApi.MessageInterpreter.GetLanguageFile(parsedMessage, out IReadOnlyDictionary<TextId, string> languageFile);
                    if (result.ResultCode != ResultCode.Success)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");

                        // Try the next language-file...
                        continue;
                    }

                    if (languageFile == null || languageFile.Count == 0)
                    {
                        Logger.Warn("[RestApiImpl.GetLanguageFileRequest] Language file is empty.");

                        // Try the next language-file...
                        continue;
                    }

                    // Found valid language-file => return result...
                    return new GetLanguageFileResponse(languageFile).ApplyResult(result);
                }

                // No valid language-file found => return an error...
                Logger.Error("[RestApiImpl.GetLanguageFileRequest] No valid language-file found.");
                // result holds the Result of the last attempt that reached the interpreter. It is
                // still null if every attempt ended with an ApiException or an empty message.
                return new GetLanguageFileResponse(StatusCode.RequestFailed).ApplyResult(result);
            }
        }

        /// <summary>
        /// Makes no device call. It returns the software version cached in the context together
        /// with an empty list of further versions, and a missing cache value gives UnknownError.
        /// </summary>
        public override GetVersionsResponse ProcessRequest(GetVersionsRequest request)
        {
            return ExecuteRequest<GetVersionsRequest, GetVersionsResponse>(Internal, request);

            GetVersionsResponse Internal(GetVersionsRequest getVersionRequest)
            {
                DataVersion softwareVersion = Context.BoilerSoftwareVersion;

                if (softwareVersion == null)
                {
                    Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(GetVersionsRequest)}] Version is not cached from initial {nameof(GetSystemConfigurationRequest)}");
                    return new GetVersionsResponse(StatusCode.UnknownError);
                }

                return new GetVersionsResponse(softwareVersion, new List<DataVersion>(0));
            }
        }

        /// <summary>
        /// Collects all error log entries page by page, in pages of at most 100 entries, and
        /// returns them newest first.
        /// </summary>
        public override GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request)
        {
            return ExecuteRequest<GetErrorLogsRequest, GetErrorLogsResponse>(Internal, request);

            GetErrorLogsResponse Internal(GetErrorLogsRequest getErrorLogsRequest)
            {
                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(GetErrorLogsRequest)))
                {
                    return new GetErrorLogsResponse(StatusCode.UnexpectedError);
                }

                // The first page always requests entries 0 to 99, because the total count is known
                // only from the first reply.
                int from = 0;
                int to = 99;
                var errorLogs = new List<ErrorLogEntry>();
                bool loop = true;
                Result result = null;
                while (loop)
                {
                    IModelApiMessage getErrorLogsMessage = modelApi.MessageBuilder.BuildGetErrorLogsMessage(from, to);

                    var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(getErrorLogsMessage));

                    ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: getErrorLogsRequest.CancellationToken).GetAwaiter().GetResult();
                    string message = responseObj?.Message;
                    if (message == null)
                    {
                        return new GetErrorLogsResponse(StatusCode.ConnectionProblem);
                    }

                    IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
                    result = modelApi.MessageInterpreter.GetErrorLogs(parsedMessage, out IReadOnlyCollection<ErrorLogEntry> tempErrorLogs, out int totalErrorCount);
                    if (result.ResultCode != ResultCode.Success)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetErrorLogsRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                        return new GetErrorLogsResponse(result.GetStatus()).ApplyResult(result);
                    }

                    // Pages are appended in request order, and any failed page returns at once,
                    // discarding the entries already collected.
                    errorLogs.AddRange(tempErrorLogs);

                    // Example with 250 errors: the pages are 0-99, 100-199 and 200-249 (to is
                    // capped at 249), after which from is 250 and the loop stops. With 0 errors,
                    // one request is sent, to becomes -1 and the loop stops.
                    from = to + 1;
                    to = from + 99;
                    if (to > totalErrorCount - 1)
                    {
                        to = totalErrorCount - 1;
                    }

                    loop = from <= (totalErrorCount - 1) && from <= to;
                }

                // Revert list, so latest error is the first entry...
                errorLogs.Reverse();

                return new GetErrorLogsResponse(errorLogs).ApplyResult(result);
            }
        }

        /// <summary>
        /// Acknowledges one error by its ErrorKey. The success flag in the response comes from the
        /// interpreter, not from the transport.
        /// </summary>
        public override AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request)
        {
            return ExecuteRequest<AcknowledgeErrorRequest, AcknowledgeErrorResponse>(Internal, request);

            AcknowledgeErrorResponse Internal(AcknowledgeErrorRequest acknowledgeErrorRequest)
            {
                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(AcknowledgeErrorRequest)))
                {
                    return new AcknowledgeErrorResponse(StatusCode.UnexpectedError);
                }

                IModelApiMessage acknowledgeErrorMessage = modelApi.MessageBuilder.BuildAcknowledgeErrorMessage(acknowledgeErrorRequest.ErrorKey);

                var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(acknowledgeErrorMessage));

                ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: acknowledgeErrorRequest.CancellationToken).GetAwaiter().GetResult();
                string message = responseObj?.Message;
                if (message == null)
                {
                    return new AcknowledgeErrorResponse(StatusCode.ConnectionProblem);
                }

                IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
                Result result = modelApi.MessageInterpreter.GetAcknowledgeErrorResult(parsedMessage, out bool success);
                if (result.ResultCode != ResultCode.Success)
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(AcknowledgeErrorRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                    return new AcknowledgeErrorResponse(result.GetStatus()).ApplyResult(result);
                }

                // Logs the Result object rather than the success flag, so a Success Result with
                // success false is still logged at info level.
                Logger.Info($"[{nameof(RestApiImpl)}.{nameof(AcknowledgeErrorRequest)}] Acknowledge result: {result}");

                return new AcknowledgeErrorResponse(success).ApplyResult(result);
            }
        }

        public override GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request)
        {
            return ExecuteRequest<GetSystemDateTimeRequest, GetSystemDateTimeResponse>(Internal, request);

            GetSystemDateTimeResponse Internal(GetSystemDateTimeRequest getSystemTimeRequest)
            {
                // The DateTime from the DTO is passed on without any conversion or check of its
                // Kind.
                DateTimeDto dateTime = _systemRestApi.Value.GetDateTimeAsync(correlationId: Guid.NewGuid(), cancellationToken: getSystemTimeRequest.CancellationToken).GetAwaiter().GetResult();

                if (dateTime == null)
                {
                    return new GetSystemDateTimeResponse(StatusCode.ConnectionProblem);
                }

                // REST API delivers time as UTC time...
                return new GetSystemDateTimeResponse(dateTime.DateTime);
            }
        }

        public override SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request)
        {
            return ExecuteRequest<SetSystemDateTimeRequest, SetSystemDateTimeResponse>(Internal, request);

            SetSystemDateTimeResponse Internal(SetSystemDateTimeRequest setSystemTimeRequest)
            {
                // REST API wants times as UTC times...
                DateTime utcTime = setSystemTimeRequest.NewTime.ToUniversalTime();
                var dateTime = new DateTimeDto(utcTime);

                SuccessRsp responseObj = _systemRestApi.Value.PutDateTimeAsync(dateTime, correlationId: Guid.NewGuid(), cancellationToken: setSystemTimeRequest.CancellationToken).GetAwaiter().GetResult();

                if (responseObj == null)
                {
                    return new SetSystemDateTimeResponse(StatusCode.ConnectionProblem);
                }

                // The response echoes the UTC time that was sent. The SuccessRsp content is not
                // inspected beyond the null check.
                return new SetSystemDateTimeResponse(utcTime);
            }
        }

        /// <summary>
        /// Reads the device system configuration over the model endpoint. A blank message is
        /// RequestFailed, and an interpreter failure maps to the Result's status.
        /// </summary>
        public override GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request)
        {
            return ExecuteRequest<GetSystemConfigurationRequest, GetSystemConfigurationResponse>(Internal, request);

            GetSystemConfigurationResponse Internal(GetSystemConfigurationRequest getConfigRequest)
            {
                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(GetSystemConfigurationRequest)))
                {
                    return new GetSystemConfigurationResponse(StatusCode.UnexpectedError);
                }

                IModelApiMessage getSystemConfigurationMessage = modelApi.MessageBuilder.BuildGetSystemConfigurationMessage();

                var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(getSystemConfigurationMessage));

                ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: getConfigRequest.CancellationToken).GetAwaiter().GetResult();
                if (responseObj == null)
                {
                    return new GetSystemConfigurationResponse(StatusCode.ConnectionProblem);
                }

                string message = responseObj.Message;
                if (string.IsNullOrWhiteSpace(message))
                {
                    Logger.Error("[RestApiImpl.GetSystemConfigurationRequest] Response was empty.");
                    return new GetSystemConfigurationResponse(StatusCode.RequestFailed);
                }

                IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
                Result result = modelApi.MessageInterpreter.GetSystemConfiguration(parsedMessage, out ISystemConfiguration systemConfig);
                // On success the configuration is returned from the else branch. A failure falls
                // through to a second error log and a status taken from the Result.
                if (result.ResultCode != ResultCode.Success)
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetSystemConfigurationRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                }
                else
                {
                    return new GetSystemConfigurationResponse(systemConfig).ApplyResult(result);
                }

                Logger.Error("[RestApiImpl.GetSystemConfigurationRequest] No valid system configuration received.");

                return new GetSystemConfigurationResponse(result.GetStatus()).ApplyResult(result);
            }
        }

        /// <summary>
        /// Sends a new system configuration over the model endpoint and reports Success or the
        /// Result's status. The same blank-message and fall-through handling applies as in the
        /// read.
        /// </summary>
        public override SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request)
        {
            return ExecuteRequest<SetSystemConfigurationRequest, SetSystemConfigurationResponse>(Internal, request);

            SetSystemConfigurationResponse Internal(SetSystemConfigurationRequest setConfigRequest)
            {
                if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(SetSystemConfigurationRequest)))
                {
                    return new SetSystemConfigurationResponse(StatusCode.UnexpectedError);
                }

                IModelApiMessage setSystemConfigurationMessage = modelApi.MessageBuilder.BuildSetSystemConfigurationMessage(setConfigRequest.Configuration);

                var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(setSystemConfigurationMessage));

                ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: setConfigRequest.CancellationToken).GetAwaiter().GetResult();
                if (responseObj == null)
                {
                    return new SetSystemConfigurationResponse(StatusCode.ConnectionProblem);
                }

                string message = responseObj.Message;
                if (string.IsNullOrWhiteSpace(message))
                {
                    Logger.Error("[RestApiImpl.SetSystemConfigurationRequest] Response was empty.");
                    return new SetSystemConfigurationResponse(StatusCode.RequestFailed);
                }

                IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
                Result result = modelApi.MessageInterpreter.GetSetSystemConfigurationResult(parsedMessage);
                if (result.ResultCode != ResultCode.Success)
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(SetSystemConfigurationRequest)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                }
                else
                {
                    return new SetSystemConfigurationResponse(StatusCode.Success).ApplyResult(result);
                }

                Logger.Error("[RestApiImpl.SetSystemConfigurationRequest] Applying the system configuration failed.");

                return new SetSystemConfigurationResponse(result.GetStatus()).ApplyResult(result);
            }
        }

        #endregion

        #endregion

        #region Helpers

        /// <summary>
        /// Builds a generated-client configuration carrying the token, base path, API key, timeout,
        /// certificate callback and date format.
        /// </summary>
        private Configuration ConvertConfiguration(ApiConfiguration configuration)
        {
            var config = new Configuration
            {
                AccessToken = configuration.AccessToken,
                BasePath = configuration.BasePath
            };

            // The API key is registered under X_API_KEY_NAME only when it is non-empty. A null or
            // empty key leaves it out.
            if (!string.IsNullOrEmpty(configuration.ApiKey))
            {
                config.AddApiKeyPrefix(X_API_KEY_NAME, configuration.ApiKey);
            }

            // A zero TimeSpan keeps the generated client's default timeout. Otherwise
            // TotalMilliseconds is truncated to int, so 30 seconds becomes 30000 and 1.7 ms
            // becomes 1.
            if (configuration.Timeout != default(TimeSpan))
            {
                config.Timeout = (int)configuration.Timeout.TotalMilliseconds;
            }

            // Every configuration reuses the context validator's callback.
            // UpdateConfigurationInternal clears it again on the configuration this one replaces.
            config.RemoteCertificateValidationCallback = Context.RemoteCertificateValidator.ServerCertificateValidationCallback;

            // The custom conversion from app.config is not respected...default is "o"
            config.DateTimeFormat = "o";

            return config;
        }

        /// <summary>
        /// Asks the device to reset all forced values and returns the resulting status. It uses
        /// CancellationToken.None, so no caller token can cancel the request.
        /// </summary>
        private StatusCode RequestResetForcedValues()
        {
            Logger.Debug("[RestApiImpl.RequestResetForcedValues]");

            if (!EnsureModelApi(out IModelApiProtocol modelApi, nameof(RequestResetForcedValues)))
            {
                Logger.Fatal("[RestApiImpl.RequestResetForcedValues] Model API was not set.");
                return StatusCode.UnexpectedError;
            }

            IModelApiMessage resetForcedValuesMessage = modelApi.MessageBuilder.BuildResetForcedValuesMessage();

            var chunkedRequest = new ModelApiMessage(modelApi.SerializeMessage(resetForcedValuesMessage));

            // No request object exists here, which is why the token is CancellationToken.None
            // rather than a request's token.
            ModelApiMessage responseObj = _modelRestApi.Value.PostMessageAsync(chunkedRequest, correlationId: Guid.NewGuid(), cancellationToken: CancellationToken.None).GetAwaiter().GetResult();
            string message = responseObj?.Message;
            if (message == null)
            {
                return StatusCode.ConnectionProblem;
            }

            IModelApiMessage parsedMessage = modelApi.DeserializeMessage(message);
            Result result = modelApi.MessageInterpreter.GetResetForcedValuesResult(parsedMessage);
            if (result.ResultCode != ResultCode.Success)
            {
                Logger.Error($"[{nameof(RestApiImpl)}.{nameof(RequestResetForcedValues)}] Received an error: {result.ToString(Context.Cache.GetLanguageFileCache())}");
                // Interpreter failures map to the Result's status. A missing reply gives
                // ConnectionProblem, and a model API that EnsureModelApi does not supply gives
                // UnexpectedError.
                return result.GetStatus();
            }

            return StatusCode.Success;
        }
    }

    #endregion
}
