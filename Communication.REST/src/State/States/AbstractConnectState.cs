/*
 * Runs the steps that connect to a boiler over the REST client connection, offered as protected
 * building blocks that derived states call in sequence. ConnectInitializeApiClientAsync must come
 * first: it queries the device's versions and stores matching REST API, DTO converter and model
 * API protocol instances on Context. ConnectGetDeviceAndManufacturerId then fills Context.DeviceId
 * and ManufacturerId, which PairOrAuthenticateRestClient needs to look up, create or delete the
 * stored pairing before logging the client in. User login, time sync, UI structure and language
 * loading follow. Each step checks the cancellation token first, and failed responses become
 * ConnectResultCode values via ConvertResponseCodeToConnectResult.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Resources;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.Common.Service;
using Communication.REST.Client;
using Communication.REST.Exceptions;
using Communication.REST.Pairing;
using Communication.REST.ModelApi.Data;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.RestApi;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.Utils;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Org.BouncyCastle.Security;

namespace Communication.REST.State.States
{
	/// <summary>
	///     Actions necessary to connect to a boiler with a <see cref="CommunicationType.RestClient" /> connection.
	/// </summary>
	[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	internal abstract class AbstractConnectState : AbstractState
	{
		#region Constants and Fields

		/// <summary>
		///     Time to delay re-sending a request to the ApiAdapter, if it signaled
		///     <see cref="ResponseState.StatusCode.BusyRetry" /> earlier.
		/// </summary>
		private const int RETRY_LOAD_COMPONENTS_BACKOFF_MS = 1000;

		/// <summary>
		///     Time to delay to wait for user to enter and validate the code.
		/// </summary>
		private const int RETRY_CLIENT_AUTH_PAIRING_DELAY_MS = 1000;

		/// <summary>
		///     Time difference in milliseconds when to log a warning.
		/// </summary>
		private const int TIME_DIFF_MS_LOG_WARNING = 10_000;

		#endregion

		#region Constructors

		/// <summary>
		///     Creates an intance.
		/// </summary>
		/// <param name="context">The state machine context.</param>
		protected AbstractConnectState(Context context)
			: base(context)
		{ }

		#endregion

		#region Methods

		/// <summary>
		///     Initializes the API client.
		/// </summary>
		/// <param name="arguments">The connection arguments.</param>
		/// <param name="progressEventHandler">Connection progress event handler, or <c>null</c>.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>Result of connection attempt.</returns>
		protected async Task<ConnectResultCode> ConnectInitializeApiClientAsync(
			ConnectArguments arguments,
			EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken
		)
		{
			#region Pre-Conditions

			// Checked before any side effect, so a cancelled connect leaves the certificate
			// validator and the REST API untouched.
			if (cancellationToken.IsCancellationRequested) { return ConnectResultCode.Cancelled; }

			#endregion

			// The handler is optional and is invoked synchronously on the calling thread.
			progressEventHandler?.Invoke(
				this, new ConnectProgressEventArgs(ConnectStage.InitialApiCommunication)
			);

			// We don't have a boiler endpoint trusted yet (certificate is issued by boiler).
			Context.RemoteCertificateValidator.SetTrustedCertificate(null);
			// This first configuration carries no API key (null second argument) and a 15 s
			// timeout; it only has to be good enough to ask the device for its versions.
			var apiConfiguration = GetInitialApiConfiguration(
				arguments, Context.TrainingCenterBackend
			);

			// On a first connect there is no REST API yet, so one is built at LatestApiVersion
			// just to send the version query; on a reconnect the existing instance, whatever its
			// version, is reused with the new configuration.
			var restApiImpl = Context.RestApiImpl;
			// InitializeRestApi stores the instance on Context, which is why the request below
			// reads Context.RestApiImpl rather than the local variable, which is still null in
			// that case.
			if (restApiImpl == null) { InitializeRestApi(RestApiFactory.LatestApiVersion, apiConfiguration); }
			else { restApiImpl.UpdateConfiguration(apiConfiguration); }

			#region Pre-Conditions

			if (cancellationToken.IsCancellationRequested) { return ConnectResultCode.Cancelled; }

			#endregion

			// Sent under the initial configuration, before any API key or trusted certificate is
			// in place.
			var systemVersionResponse = Context.RestApiImpl.ProcessRequest(
				new GetSystemVersionsRequest(cancellationToken)
			);

			#region Check result

			// A failed version query ends the attempt here, before any version-specific API is
			// chosen.
			if (!systemVersionResponse.WasSuccessful)
			{
				Context.StableConnectionLogger.Error(
					$"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] " +
					$"Failed to request system versions: {systemVersionResponse.StatusCode}"
				);

				// isInitialRequest is true, so a MultipleLogin answer becomes AccessDenied here
				// instead of MultipleLogin.
				return ConvertResponseCodeToConnectResult(systemVersionResponse.StatusCode, true);
			}

			#endregion

			var restApiVersion = systemVersionResponse.RestApiVersion;
			var modelApiDataVersion = systemVersionResponse.ModelApiDataVersion;
			var modelApiProtocolVersion = systemVersionResponse.ModelApiProtocolVersion;
			var softwareVersion = systemVersionResponse.SoftwareVersion;

			Logger.Info(
				$"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] System versions:\r\n" +
				$"Software:             {softwareVersion}\r\n" +
				$"Rest-API:             {restApiVersion}\r\n" +
				$"Model-API-Protocol:   {modelApiProtocolVersion}\r\n" +
				$"Model-API-Data:       {modelApiDataVersion}\r\n"
			);

			// Stored before version negotiation, so the software version is kept even when one of
			// the versions below turns out to be unsupported.
			Context.BoilerSoftwareVersion = new Communication.Common.Data.Version(softwareVersion);
			// The API chosen for the device's version uses a copy of the initial configuration
			// that carries the default API key.
			var initialApiConfiguration = GetDefaultApiConfiguration(apiConfiguration);

			try
			{
				// The order matters: the REST API is switched to the device's version first, then
				// the converter is resolved (reusing the current one when its version matches),
				// and only then is the protocol built around that converter.
				InitializeRestApi(restApiVersion, initialApiConfiguration);

				var modelApiConverter = await InitializeModelApiDtoConverterAsync(
					modelApiDataVersion
				).ConfigureAwait(false);

				InitializeModelApiProtocol(modelApiProtocolVersion, modelApiConverter);
			}
			catch (VersionNotSupportedException e)
			{
				// This platform doesn't support one of the versions supported by the device.
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] Some version is not supported. " +
					$"Min={e.MinVersion}, Max={e.MaxVersion}, Requested={e.RequestedVersion}",
					e
				);

				// The exception's bounds decide the result: with Min=1.0, Max=2.0 and
				// Requested=3.0 the requested version is above Max, giving
				// NewerVersionRequiredByBoiler; Requested=0.5 gives OlderVersionRequiredByBoiler.
				return e.RequestedVersion > e.MaxVersion
					? ConnectResultCode.NewerVersionRequiredByBoiler
					: ConnectResultCode.OlderVersionRequiredByBoiler;
			}

			#region Post-Conditions

			if (cancellationToken.IsCancellationRequested) { return ConnectResultCode.Cancelled; }

			// The factories may return null; the Initialize methods log that but still store it,
			// so these checks are what turn such a result into Error.
			if (Context.RestApiImpl == null)
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] REST API was null."
				);

				return ConnectResultCode.Error;
			}

			if (Context.ModelApiImpl == null)
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] Model API protocol was null."
				);

				return ConnectResultCode.Error;
			}

			if (Context.ModelApiImpl.DtoConverter == null)
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(ConnectInitializeApiClientAsync)}] Model API data parser was null."
				);

				return ConnectResultCode.Error;
			}

			#endregion

			// At this point Context holds a REST API, a model API protocol and its converter for
			// the device's versions.
			return ConnectResultCode.Success;
		}

		/// <summary>
		///     Tries to get the unique device ID and manufacturer.
		/// </summary>
		/// <param name="progressEventHandler">Connection progress event handler, or <c>null</c>.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <param name="manufacturerId">The manufacturer ID.</param>
		/// <returns>The result of the operation.</returns>
		protected ConnectResultCode ConnectGetDeviceAndManufacturerId(
			EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken,
			out long manufacturerId
		)
		{
			#region Pre-Conditions

			// Every non-success path sets manufacturerId to -1, because an out parameter must be
			// assigned before returning.
			if (cancellationToken.IsCancellationRequested)
			{
				manufacturerId = -1;
				return ConnectResultCode.Cancelled;
			}

			progressEventHandler?.Invoke(
				this, new ConnectProgressEventArgs(ConnectStage.ConnectDevice)
			);

			#endregion

			// Send API request.
			var deviceIdResponse = Context.RestApiImpl.ProcessRequest(
				new GetDeviceIdRequest(cancellationToken)
			);

			#region Check result

			// Converted without the initial-request flag, so MultipleLogin stays MultipleLogin
			// here.
			if (!deviceIdResponse.WasSuccessful)
			{
				Logger.Error(
					$"[{GetType().Name}.{nameof(ConnectGetDeviceAndManufacturerId)}] Fetching the device ID failed: {deviceIdResponse.StatusCode}"
				);

				manufacturerId = -1;
				return ConvertResponseCodeToConnectResult(deviceIdResponse.StatusCode);
			}

			#endregion

			#region Verify result

			// Whitespace-only IDs are rejected too, since pairing lookup and
			// HasValidPairingInformation depend on a non-blank DeviceId.
			if (string.IsNullOrWhiteSpace(deviceIdResponse.DeviceId))
			{
				Logger.Error(
					$"[{GetType().Name}.{nameof(ConnectGetDeviceAndManufacturerId)}] The received device ID was null or empty!"
				);

				manufacturerId = -1;
				return ConnectResultCode.InvalidDeviceSerialNumber;
			}

			#endregion

			// The device ID and FacilityId (stored as the manufacturer ID) together form the key
			// under which pairing information is read, saved and deleted later.
			Context.DeviceId = deviceIdResponse.DeviceId;
			Context.BoilerInformation.ManufacturerId = deviceIdResponse.FacilityId;
			manufacturerId = deviceIdResponse.FacilityId;

			return ConnectResultCode.Success;
		}

		/// <summary>
		///     Performs the client pairing or authentication.
		/// </summary>
		/// <param name="authApiKey">The API key to use for authentication.</param>
		/// <param name="authServerCert">The certificate of the boiler to trust, produced at pairing.</param>
		/// <param name="progressEventHandler">Progress event handler to use, or <c>null</c>.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>The result code of the operation.</returns>
		private ConnectResultCode ConnectAuthenticateClient(
			string authApiKey,
			[MaybeNull] X509Certificate2 authServerCert,
			EventHandler<ConnectProgressEventArgs> progressEventHandler,
			CancellationToken cancellationToken
		)
		{
			#region Pre-Conditions

			// Both the key and the certificate are required; without them there is nothing to
			// authenticate with.
			if (cancellationToken.IsCancellationRequested) { return ConnectResultCode.Cancelled; }
			if (string.IsNullOrWhiteSpace(authApiKey))
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] API key was null or empty!"
				);

				return ConnectResultCode.Error;
			}

			var restApi = Context.RestApiImpl;
			if (authServerCert == null)
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Server certificate was null!"
				);

				return ConnectResultCode.Error;
			}

			// The pairing certificate now replaces the null trust set during initialization;
			// PairOrAuthenticateRestClient listens to the validator's OnCertificateError event
			// while this method runs.
			Context.RemoteCertificateValidator.SetTrustedCertificate(authServerCert);

			// The key is set on a clone of the current configuration and applied through
			// UpdateConfiguration, replacing the default-key configuration for the login requests
			// below.
			var restClientApiConfig = restApi.ApiConfiguration.Clone();
			restClientApiConfig.ApiKey = authApiKey;
			restApi.UpdateConfiguration(restClientApiConfig);

			#endregion

			RestClientLoginResponse response;

			// Repeats the login while the device answers RegistrationRequested; the loop ends only
			// on success, on cancellation checked at the top of each round, or on any other
			// status.
			do
			{
				if (cancellationToken.IsCancellationRequested)
				{
					Logger.Error(
						$"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Cancellation requested."
					);

					return ConnectResultCode.Cancelled;
				}

				response = restApi.ProcessRequest(
					new RestClientLoginRequest(cancellationToken)
				);

				if (!response.WasSuccessful)
				{
					switch (response.StatusCode)
					{
						// Thrown rather than returned so that PairOrAuthenticateRestClient can
						// catch it and delete stored pairing information.
						case ResponseState.StatusCode.InvalidCredentials:
							Logger.Error(
								$"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Client authentication failed: {response.StatusCode}"
							);

							throw new InvalidKeyException(
								"API key invalid or pairing was denied!"
							);

						// Raised on every round while the device still waits for the pairing to be
						// accepted, then the loop goes on to the delay below.
						case ResponseState.StatusCode.RegistrationRequested:
							progressEventHandler?.Invoke(
								this, new ConnectProgressEventArgs(ConnectStage.ClientPairingPerform)
							);
							Logger.Warn(
								$"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Client not paired yet."
							);

							break;

						default:
							Logger.Error(
								$"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Client authentication failed: {response.StatusCode}"
							);

							// Any other failure status ends the attempt through the shared
							// mapping.
							return ConvertResponseCodeToConnectResult(response.StatusCode);
					}
				}

				// Thread.Sleep blocks the calling thread for 1 s and does not watch the token, so
				// a cancel is seen at the start of the next round.
				if (!response.WasSuccessful) { Thread.Sleep(RETRY_CLIENT_AUTH_PAIRING_DELAY_MS); }
			}
			while (!response.WasSuccessful);

			#region Decode JWT token

			// The session ID claim is read from the returned token; a token without it ends the
			// attempt as InvalidOrExpiredApiKey.
			var jwtToken = response.JwtToken;

			if (!DecodeJwtToken(jwtToken, out var sessionId))
			{
				Logger.Error(
					$"[{GetType().Name}.{nameof(ConnectAuthenticateClient)}] Invalid token or cannot process the token."
				);

				return ConnectResultCode.InvalidOrExpiredApiKey;
			}

			#endregion

			// Get API config and auth token
			var restClientApiConfig2 = restApi.ApiConfiguration;
			// A new configuration built from the current one plus the JWT replaces the API-key
			// configuration for every later request.
			var jwtApiConfig = new ApiConfiguration(restClientApiConfig2, jwtToken);
			restApi.UpdateConfiguration(jwtApiConfig);

			// Requires Context.ModelApiImpl, so ConnectInitializeApiClientAsync must have
			// completed successfully before this runs.
			Context.ModelApiImpl.ParticipantId = sessionId;
			// The WebSocket endpoint from the login response is kept on Context.
			Context.WebSocketEndpointInfo = response.WebSocketInfo;

			return ConnectResultCode.Success;
		}

		/// <summary>
		///     Performs user authentication.
		/// </summary>
		/// <param name="arguments">The connection arguments.</param>
		/// <param name="progressEventHandler">Progress event handler to use, or <c>null</c>.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <param name="actualCredentials">
		///     The credentials that were actually used for authentication (out-param).
		/// </param>
		protected ConnectResultCode ConnectAuthenticateUser(
			ConnectArguments arguments,
			EventHandler<ConnectProgressEventArgs> progressEventHandler,
			CancellationToken cancellationToken, out LoginCredentials actualCredentials
		)
		{
			// Cleared first so every early return leaves the out parameter null.
			actualCredentials = null;
			if (cancellationToken.IsCancellationRequested) { return ConnectResultCode.Cancelled; }

			progressEventHandler?.Invoke(
				this, new ConnectProgressEventArgs(ConnectStage.ClientAuthentication)
			);

			// With no credentials, the result depends only on this flag: not ignoring gives
			// InvalidUserNameOrPassword without any request; ignoring skips straight to the login
			// without user below.
			var doIgnoreInvalidCredentials = arguments.DoIgnoreInvalidCredentials;
			if (arguments.LoginCredentials == null && !doIgnoreInvalidCredentials)
			{
				Logger.Error(
					$"[{GetType().Name}.{nameof(ConnectAuthenticateUser)}] No credentials for login specified and invalid credentials are not ignored."
				);

				return ConnectResultCode.InvalidUserNameOrPassword;
			}

			var restApi = Context.RestApiImpl;
			if (arguments.LoginCredentials != null)
			{
				// Sent with the REST API that already carries the client JWT from pairing or
				// authentication.
				var loginResponse = restApi.ProcessRequest(
					new LoginRequest(arguments.LoginCredentials, cancellationToken)
				);

				if (loginResponse.WasSuccessful)
				{
					// Authentication successful.

					var user = loginResponse.UserInfo;
					// Context.CurrentUser holds the logged-in user's information for later use.
					Context.CurrentUser = user;

					Logger.Debug(
						$"[{GetType().Name}.{nameof(ConnectAuthenticateUser)}] Successfully authenticated as {user.CurrentPermission}."
					);

					// Hands back a Clone of the supplied credentials rather than the arguments'
					// own instance.
					actualCredentials = (LoginCredentials) arguments.LoginCredentials.Clone();
					return ConnectResultCode.Success;
				}

				// MultipleLogin is returned even when invalid credentials are ignored; there is no
				// fallback to a login without user in this case.
				if (loginResponse.StatusCode == ResponseState.StatusCode.MultipleLogin)
				{
					// User already logged in -> access denied
					return ConvertResponseCodeToConnectResult(loginResponse.StatusCode);
				}

				// Only reached when invalid credentials are not ignored; each known failure reason
				// maps to its own result code and an unknown reason gives Error.
				if ((!doIgnoreInvalidCredentials) &&
					(loginResponse.StatusCode == ResponseState.StatusCode.InvalidCredentials))
				{
					// Authentication failed due to invalid credentials -> Maybe try again with limited rights

					Logger.Warn(
						$"[{GetType().Name}.{nameof(ConnectAuthenticateUser)}] Authentication failed due to invalid credentials."
					);

					return loginResponse.LoginFailureReason switch
					{
						LoginFailureReason.IncorrectUserNameOrPassword => ConnectResultCode.InvalidUserNameOrPassword,
						LoginFailureReason.ChangePasswordAge => ConnectResultCode.ChangePasswordAge,
						LoginFailureReason.ChangePasswordReset => ConnectResultCode.ChangePasswordReset,
						LoginFailureReason.UserLockedAfterInvalidAttempts => ConnectResultCode.UserLockedAfterInvalidAttempts,
						LoginFailureReason.UserLockTimeout => ConnectResultCode.UserLockTimeout,
						LoginFailureReason.UserInactivityTimeout => ConnectResultCode.UserInactivityTimeout,
						LoginFailureReason.UserDeactivated => ConnectResultCode.UserDeactivated,
						_ => ConnectResultCode.Error
					};
				}

				// Any other failing status is converted; only InvalidCredentials with the ignore
				// flag set falls through to the login without user.
				if (loginResponse.StatusCode != ResponseState.StatusCode.InvalidCredentials)
				{
					return ConvertResponseCodeToConnectResult(loginResponse.StatusCode);
				}
			}

			// Username-Password incorrect, but we have an alternative
			if (!doIgnoreInvalidCredentials) { return ConnectResultCode.InvalidUserNameOrPassword; }

			// Continue without credentials (limited permissions)
			Logger.Debug(
				$"[{GetType().Name}.{nameof(ConnectAuthenticateUser)}] Skipping user login."
			);
			// A null CurrentUser marks a session that continues without a user login, with limited
			// permissions.
			Context.CurrentUser = null;
			actualCredentials = null;

			return ConnectResultCode.Success;
		}

		/// <summary>
		///     Synchronize the time of the client with the boiler.
		/// </summary>
		/// <param name="arguments">The connection arguments.</param>
		/// <param name="progressEventHandler">Connection progress event handler, or <c>null</c>.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>The result of the operation.</returns>
		protected ConnectResultCode ConnectSynchronizeTime(
			ConnectArguments arguments,
			EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken
		)
		{
			#region Pre-Conditions

			// The rest of this step depends on the SynchronizeTime option in the arguments.
			if (cancellationToken.IsCancellationRequested) { return ConnectResultCode.Cancelled; }

			#endregion

			var restApi = Context.RestApiImpl;
			// Every option other than SetSystemTime only measures the offset; no
			// TimeSynchronization progress event is raised in that branch.
			if (arguments.SynchronizeTime != ConnectArguments.TimeSyncOption.SetSystemTime)
			{
				// Get time difference

				var result = GetTimeDifference(
					out var timeDiff,
					restApi,
					cancellationToken
				);

				if (result == ConnectResultCode.Success)
				{
					// On failure the previous Context.TimeDifference is left as it was.
					Context.TimeDifference = timeDiff;
				}

				return result;
			}

			progressEventHandler?.Invoke(
				this, new ConnectProgressEventArgs(ConnectStage.TimeSynchronization)
			);

			// The client's current UTC time is sent as the new boiler time and kept for the
			// comparison below.
			var localDateTime = System.DateTime.UtcNow;
			var response = restApi.ProcessRequest(
				new SetSystemDateTimeRequest(localDateTime, cancellationToken)
			);

			// Update time diff; a failed or cancelled set carries no server time
			var serverTime = response.DateTime;
			// TimeDifference is the boiler's reply minus the sent time: sending 12:00:00.000 and
			// receiving 12:00:00.250 gives +250 ms.
			if (response.StatusCode == ResponseState.StatusCode.Ok)
			{
				Context.TimeDifference = serverTime.Subtract(localDateTime);
			}

			// Only cancellation ends this step with a failure; any other failing status is logged
			// below and the step still returns Success.
			if (response.StatusCode == ResponseState.StatusCode.Cancelled)
			{
				return ConnectResultCode.Cancelled;
			}

			// Check server time
			if (response.StatusCode != ResponseState.StatusCode.Ok)
			{
				Logger.Warn($"[{GetType().Name}.{nameof(ConnectSynchronizeTime)}] Failed to synchronize time");
			}
			else if ((response.DateTime - localDateTime).TotalSeconds > 1.0)
			{
				// Logged when the boiler's reply is more than one second after the sent time, for
				// example 1.5 s.
				Logger.Warn(
					$"[{GetType().Name}.{nameof(ConnectSynchronizeTime)}] Synced time does not match: Sent {localDateTime.ToLongTimeString()}, Received {serverTime.ToLongTimeString()}"
				);
			}

			// Reached for a successful or failed set alike, so time synchronization never aborts
			// the connect.
			return ConnectResultCode.Success;
		}

		/// <summary>
		///     Loads the UI structure of the boiler.
		/// </summary>
		/// <param name="progressEventHandler">Connection progress event handler, or <c>null</c>.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <param name="uiStructure">The fetched UI structure.</param>
		/// <returns>Result status.</returns>
		protected ConnectResultCode ConnectLoadUiStructure(EventHandler<ConnectProgressEventArgs> progressEventHandler,
			CancellationToken cancellationToken, out UiStructure uiStructure
		)
		{
			#region Pre-Conditions

			// uiStructure is set to null on every non-success return.
			if (cancellationToken.IsCancellationRequested)
			{
				uiStructure = null;
				return ConnectResultCode.Cancelled;
			}

			progressEventHandler?.Invoke(
				this, new ConnectProgressEventArgs(ConnectStage.LoadUiStructure)
			);

			#endregion

			var restApi = Context.RestApiImpl;

			// The clone is kept so the normal configuration can be restored in finally; only the
			// UI structure request gets the 30 s timeout.
			var defaultApiConfiguration = restApi.ApiConfiguration.Clone();
			var uiStructureRequestApiConfiguration = defaultApiConfiguration.CloneWithTimeout(
				TimeSpan.FromMilliseconds(
					30_000
				)
			);

			// Applied before the loop; the finally block restores the saved configuration on every
			// return and on exceptions.
			restApi.UpdateConfiguration(uiStructureRequestApiConfiguration);


			try
			{
				GetUiStructureResponse response;

				// While the device answers BusyRetry and the token is not cancelled, waits 1 s and
				// asks again; BusyRetry after cancellation goes to the else branch and returns
				// Cancelled.
				do
				{
					response = restApi.ProcessRequest(
						new GetUiStructureRequest(cancellationToken)
					);

					var retryNewDataLoading = (response.StatusCode == ResponseState.StatusCode.BusyRetry)
						&& !cancellationToken.IsCancellationRequested;

					if (retryNewDataLoading)
					{
						Logger.Warn(
							$"[{GetType().Name}.{nameof(ConnectLoadUiStructure)}] UI structure not ready yet. " +
							$"Retrying in {TimeSpan.FromMilliseconds(RETRY_LOAD_COMPONENTS_BACKOFF_MS).TotalSeconds:N1} seconds."
						);

						// Blocking sleep between retries; there is no limit on the number of
						// rounds.
						Thread.Sleep(RETRY_LOAD_COMPONENTS_BACKOFF_MS);
					}
					else
					{
						if (cancellationToken.IsCancellationRequested)
						{
							uiStructure = null;
							return ConnectResultCode.Cancelled;
						}

						if (!response.WasSuccessful)
						{
							uiStructure = null;
							// Uses the response's own ResultCode instead of
							// ConvertResponseCodeToConnectResult.
							return response.ResultCode;
						}
					}
				}
				while (response.StatusCode == ResponseState.StatusCode.BusyRetry);

				// Only a successful, non-BusyRetry response gets here.
				uiStructure = response.UiStructure;
				if (uiStructure == null)
				{
					Logger.Error(
						$"[{GetType().Name}.{nameof(ConnectLoadUiStructure)}] Received UI structure was null."
					);

					return ConnectResultCode.Error;
				}

				// Null InitialValues count as zero; a missing set of initial values is only warned
				// about and does not fail the step.
				var initialValueCount = uiStructure.InitialValues?.Count ?? 0;
				Logger.Debug(
					$"[{GetType().Name}.{nameof(ConnectLoadUiStructure)}] Received {initialValueCount} initial values."
				);

				if (initialValueCount == 0)
				{
					Logger.Warn(
						$"[{GetType().Name}.{nameof(ConnectLoadUiStructure)}] No initial values provided."
					);
				}

				// The UI structure cache is refreshed from the received structure.
				Context.Cache.UpdateUiStructureCache(Context, uiStructure);

				return ConnectResultCode.Success;
			}
			finally
			{
				// Restores the configuration saved before the timeout was raised.
				restApi.UpdateConfiguration(defaultApiConfiguration);
			}
		}

		/// <summary>
		///     Converts a boiler API <see cref="ResponseState.StatusCode" /> to <see cref="ConnectResultCode" />.
		/// </summary>
		/// <param name="statusCode">The code to convert.</param>
		/// <param name="isInitialRequest">Whether the request is the initial request for a connection.</param>
		/// <returns>The converted code.</returns>
		protected static ConnectResultCode ConvertResponseCodeToConnectResult(
			ResponseState.StatusCode statusCode, bool isInitialRequest = false
		)
		{
			// Several codes collapse into one result: RebootRequired and NotAuthorized both give
			// InvalidOrExpiredApiKey, and codes not listed here, such as BusyRetry or
			// RegistrationRequested, give Error.
			return statusCode switch
			{
				ResponseState.StatusCode.Ok => ConnectResultCode.Success,
				ResponseState.StatusCode.FatalError => ConnectResultCode.Error,
				ResponseState.StatusCode.MultipleLogin => isInitialRequest
					? ConnectResultCode.AccessDenied
					: ConnectResultCode.MultipleLogin,
				ResponseState.StatusCode.RebootRequired => ConnectResultCode.InvalidOrExpiredApiKey,
				ResponseState.StatusCode.Error => ConnectResultCode.Error,
				ResponseState.StatusCode.Cancelled => ConnectResultCode.Cancelled,
				ResponseState.StatusCode.NotAuthorized => ConnectResultCode.InvalidOrExpiredApiKey,
				ResponseState.StatusCode.BadRequest => ConnectResultCode.Error,
				ResponseState.StatusCode.InvalidCredentials => ConnectResultCode.InvalidUserNameOrPassword,
				ResponseState.StatusCode.RegistrationExpired => ConnectResultCode.ClientPairingTimeout,
				_ => ConnectResultCode.Error
			};
		}

		/// <summary>
		///     Performs a pairing if the RestClient is not paired with the boiler yet. Otherwise performs a login.
		/// </summary>
		/// <param name="arguments">The connection arguments.</param>
		/// <param name="progressEventHandler">Connection progress event handler, or <c>null</c>.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>Result code.</returns>
		protected ConnectResultCode PairOrAuthenticateRestClient(ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressEventHandler,
			CancellationToken cancellationToken
		)
		{
			#region Create input parameters

			// These come from ConnectGetDeviceAndManufacturerId, which must run first; a blank
			// DeviceId makes HasValidPairingInformation throw ArgumentNullException.
			var deviceId = Context.DeviceId;
			var facilityId = Context.BoilerInformation.ManufacturerId;

			// Decides the path: stored and still date-valid pairing means authenticate with its
			// key, otherwise a new pairing is started.
			var hasValidPairingInformation = HasValidPairingInformation(facilityId, deviceId);

			#endregion

			#region Create parameters

			string apiKey;
			X509Certificate2 serverCert;

			// Set only by the pairing branch and read only when saving a new pairing, which
			// happens only on that same branch.
			PairDeviceResponse pairingResponse = null; // may not be used

			#endregion

			#region Check pairing state and perform pairing if necessary

			if (hasValidPairingInformation)
			{
				#region Obtain pairing information

				// Reads the stored pairing again to get the API key and certificate;
				// HasValidPairingInformation only checked that an entry exists and its certificate
				// dates.
				using var pairingInfoDao = Context.GetPairingInfoDao(true);
				if (!pairingInfoDao.TryGetPairingInfo(
					facilityId, deviceId,
					out apiKey, out serverCert, out _
				))
				{
					Logger.Fatal(
						$"[{GetType().Name}.{nameof(PairOrAuthenticateRestClient)}] Could not fetch API key!"
					);

					return ConnectResultCode.Error;
				}

				#endregion
			}
			else
			{
				#region Perform client pairing

				Logger.Info(
					$"[{GetType().Name}.{nameof(PairOrAuthenticateRestClient)}] Device '{deviceId}'/'{facilityId}' requires pairing."
				);

				// On success pairingResponse carries the API key and certificate that
				// ConnectAuthenticateClient uses next.
				var pairingResult = StartDevicePairing(
					arguments,
					progressEventHandler, cancellationToken, out pairingResponse
				);

				if (pairingResult != ConnectResultCode.Success)
				{
					Logger.Error(
						$"[{GetType().Name}.{nameof(PairOrAuthenticateRestClient)}] Pairing failed: {pairingResult}"
					);

					return pairingResult;
				}

				#endregion

				// Key and certificate from the new pairing; they are saved only once the
				// authentication below succeeds.
				apiKey = pairingResponse.ApiKey;
				serverCert = pairingResponse.Certificate;
			}

			#endregion

			ConnectResultCode result;
			// The flag is raised by the validator event during authentication, so a failed login
			// can be reported as a certificate problem instead.
			bool wasCertificateInvalid = false;
			EventHandler onCertificateError = (_, _) => wasCertificateInvalid = true;

			try
			{
				if (hasValidPairingInformation)
				{
					#region Determine certificate errors

					// Only the stored-pairing path reports ClientAuthentication here; a new
					// pairing has already reported ClientPairingStart.
					progressEventHandler?.Invoke(
						this, new ConnectProgressEventArgs(ConnectStage.ClientAuthentication)
					);

					#endregion
				}

				#region Connect client with stored API key if pairing was already performed

				// Subscribed inside the try so the finally block always unsubscribes, also when
				// ConnectAuthenticateClient throws.
				Context.RemoteCertificateValidator.OnCertificateError += onCertificateError;

				// With a new pairing this call may loop until the pairing is accepted on the
				// device.
				result = ConnectAuthenticateClient(
					apiKey, serverCert, progressEventHandler, cancellationToken
				);

				#endregion
			}
			catch (InvalidKeyException e)
			{
				// InvalidKeyException comes from an InvalidCredentials answer to the client login.
				// For a stored pairing the entry is deleted so the next connect pairs anew, and
				// the exception is rethrown to the caller.
				if (hasValidPairingInformation)
				{
					#region Delete client pairing

					Logger.Error(
						$"[{GetType().Name}.{nameof(PairOrAuthenticateRestClient)}] Invalid API key.", e
					);

					using var pairingInfoDao = Context.GetPairingInfoDao(false);
					pairingInfoDao.DeletePairingInfo(facilityId, deviceId);

					throw;

					#endregion
				}

				// For a new pairing nothing is stored yet, so the denial is returned as a result
				// code.
				return ConnectResultCode.ClientPairingDenied;
			}
			finally
			{
				// Unsubscribes so the local flag is not changed by later certificate errors on
				// this validator.
				Context.RemoteCertificateValidator.OnCertificateError -= onCertificateError;
			}

			if (result != ConnectResultCode.Success)
			{
				// A certificate error only overrides a failure code; a successful authentication
				// keeps Success.
				if (wasCertificateInvalid) { result = ConnectResultCode.RestClientCertificateInvalid; }

				Logger.Error(
					$"[{GetType().Name}.{nameof(PairOrAuthenticateRestClient)}] Client authentication failed: {result}"
				);
			}

			#region Save pairing information after successful completion

			// Saves the pairing only when it was newly created and authentication succeeded,
			// stamped with local time.
			if ((!hasValidPairingInformation) && (result == ConnectResultCode.Success))
			{
				using var pairingInfoDao = Context.GetPairingInfoDao(false);

				pairingInfoDao.SavePairingInfo(
					facilityId, deviceId, pairingResponse.ApiKey, pairingResponse.Certificate, DateTime.Now
				);
			}

			#endregion

			return result;
		}

		/// <summary>
		///     Loads the configured language file onto the client if it does not exist yet.
		/// </summary>
		/// <param name="arguments">The connection arguments.</param>
		/// <param name="progressEventHandler">Connection progress event handler, or <c>null</c>.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>Result code.</returns>
		protected ConnectResultCode ConnectLoadLanguageFile(
			ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressEventHandler,
			CancellationToken cancellationToken
		)
		{
			#region Pre-Conditions

			// The language file is requested for arguments.Language.
			if (cancellationToken.IsCancellationRequested) { return ConnectResultCode.Cancelled; }

			progressEventHandler?.Invoke(
				this, new ConnectProgressEventArgs(ConnectStage.LoadingLanguageFile)
			);

			#endregion

			#region Clear cache

			// The cache is cleared first, so a failed request leaves no texts from an earlier
			// language or connection.
			Context.Cache.UpdateLanguageFileCache(null);

			#endregion

			#region Request language file

			// Sent with the REST API in its current configuration.
			var response = Context.RestApiImpl.ProcessRequest(
				new GetLanguageFileRequest(arguments.Language, cancellationToken)
			);

			if (!response.WasSuccessful)
			{
				return ConvertResponseCodeToConnectResult(response.StatusCode);
			}

			#endregion

			// Only reached on success; the received texts fill the cache.
			Context.Cache.UpdateLanguageFileCache(response.Texts);

			return ConnectResultCode.Success;
		}

		/// <summary>
		/// Asks the user, through the IUserInputService resolved from SimpleIoc, whether to remove
		/// the stored pairing after a certificate mismatch, and deletes it when the user agrees.
		/// Returns the user's answer; errors while reading or deleting the pairing are logged and
		/// do not throw.
		/// </summary>
		protected async Task<bool> ConfirmUnpairDeviceAsync(ConnectArguments connectionArgs)
		{
			var facilityId = Context.BoilerInformation.ManufacturerId;
			var deviceId = Context.DeviceId;

			// connectionArgs may be null, in which case the ID and connection string passed to the
			// prompt are null.
			var connectionId = connectionArgs?.ConnectionId;
			var connectionString = connectionArgs?.ToConnectionString(true);

			X509Certificate2 pairingCert = null;
			// Stays DateTime.MinValue when no pairing is found or the lookup throws, and is passed
			// to the prompt as such.
			var pairingTimestamp = DateTime.MinValue;

			try
			{
				// A failed lookup does not stop the prompt; it only leaves the timestamp at its
				// default.
				using var dao = new PairingInfoDao(false);
				var foundPairing = dao.TryGetPairingInfo(
					facilityId, deviceId,
					out _,
					out pairingCert,
					out pairingTimestamp
				);
				if (!foundPairing)
				{
					Logger.Warn("[ConfirmUnpairDeviceAsync] Failed to get pairing details.");
				}
			}
			catch (Exception e)
			{
				Logger.Error("[ConfirmUnpairDeviceAsync] Failed to get pairing details: " + e.Message);
			}

			// Everything the prompt needs to describe the mismatch: connection, device, cache key,
			// connection string and when the pairing was made.
			var args = new CertificateMismatchArguments
			{
				ConnectionId = connectionId,
				DeviceId = deviceId,
				CacheKey = Context.GetCacheKey(),
				ConnectionString = connectionString,
				PairingTimestamp = pairingTimestamp
			};

			bool confirmed;
			try
			{
				// An exception from the prompt propagates to the caller after the finally block
				// has run.
				confirmed = await SimpleIoc.Default.GetInstance<IUserInputService>()
					.ShouldUnpairOnInvalidCertificateAsync(args)
					.ConfigureAwait(false);
			}
			finally
			{
				// The certificate from the lookup is disposed whether the prompt completes or
				// throws.
				pairingCert?.SafeDispose(null, nameof(ConfirmUnpairDeviceAsync));
			}

			if (confirmed)
			{
				try
				{
					Logger.Warn(
						$"[{GetType().Name}.{nameof(ConfirmUnpairDeviceAsync)}] Unpairing device '{deviceId}'/'{facilityId}' (connection ID: {connectionId}, connection string: {connectionArgs?.ToConnectionString(false)}).");

					using var dateDao = Context.GetPairingInfoDao(false);
					// Removes the entry under the same manufacturer and device ID key used for
					// saving and lookup.
					dateDao.DeletePairingInfo(facilityId, deviceId);
				}
				catch (Exception e)
				{
					Logger.Error($"[{GetType().Name}.{nameof(ConfirmUnpairDeviceAsync)}] Failed to unpair device.", e);
				}
			}

			// The answer is returned even if the deletion failed.
			return confirmed;
		}

		/// <summary>
		///     Gets whether valid pairing information is available.
		/// </summary>
		/// <param name="deviceId">The client device ID to check.</param>
		/// <returns>Whether valid pairing information is available.</returns>
		private bool HasValidPairingInformation(long facilityId, string deviceId)
		{
			// A blank device ID throws instead of returning false, so the caller can never start a
			// pairing without one.
			if (string.IsNullOrWhiteSpace(deviceId))
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(HasValidPairingInformation)}] Device ID was null or empty."
				);

				throw new ArgumentNullException(nameof(deviceId));
			}

			using var pairingInfoDao = Context.GetPairingInfoDao(true);
			// No stored entry returns false, which makes PairOrAuthenticateRestClient start a new
			// pairing.
			if (!pairingInfoDao.TryGetPairingInfo(
				    facilityId, deviceId,
				    out string _,
				    out var serverCert,
				    out var _
			    ))
			{
				return false;
			}

			// Checked against local time: a certificate whose NotAfter has passed returns false,
			// so a new pairing is started, while the stored entry is left in place here.
			if (DateTime.Now < serverCert.NotBefore || DateTime.Now > serverCert.NotAfter)
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(HasValidPairingInformation)}] Stored certificate is not valid ({serverCert.NotBefore:F} until {serverCert.NotAfter:F})."
				);

				return false;
			}

			// Only date validity is checked here; whether the key is still accepted is found out
			// by the login.
			return true;
		}

		/// <summary>
		///     Performs device pairing.
		/// </summary>
		/// <param name="connectArguments">The connection arguments of the device to connect to.</param>
		/// <param name="progressEventHandler">The progress event handler to use, or <c>null</c>.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <param name="response">The fetched response, or <c>null</c> if the operation failed.</param>
		/// <returns>The result of the attempted operation.</returns>
		[SuppressMessage("ReSharper", "RedundantNameQualifier")]
		[SuppressMessage("ReSharper", "RedundantJumpStatement")]
		[SuppressMessage("ReSharper", "RedundantArgumentDefaultValue")]
		[SuppressMessage("ReSharper", "LocalVariableHidesMember")]
		private ConnectResultCode StartDevicePairing(ConnectArguments connectArguments,
			EventHandler<ConnectProgressEventArgs> progressEventHandler,
			CancellationToken cancellationToken, out PairDeviceResponse response
		)
		{
			#region Pre-Conditions

			// response is null on this and the next early return.
			if (cancellationToken.IsCancellationRequested)
			{
				response = null;
				return ConnectResultCode.Cancelled;
			}

			progressEventHandler?.Invoke(
				this, new ConnectProgressEventArgs(ConnectStage.ClientPairingStart)
			);

			// Requires the ID fetched by ConnectGetDeviceAndManufacturerId.
			var deviceId = Context.DeviceId;
			if (string.IsNullOrWhiteSpace(deviceId))
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(StartDevicePairing)}] Device ID was null or empty!"
				);

				response = null;
				return ConnectResultCode.Error;
			}

			#endregion

			var restApi = Context.RestApiImpl;

			// The response goes out through the out parameter even when it is not successful.
			response = restApi.ProcessRequest(
				new PairDeviceRequest(connectArguments, cancellationToken)
			);

			#region Check result

			if (!response.WasSuccessful)
			{
				Logger.Error(
					$"[{GetType().Name}.{nameof(StartDevicePairing)}] Client pairing failed: {response.StatusCode}"
				);

				// InvalidCredentials and RegistrationRequested both count as a denied pairing;
				// every other failure is converted by the shared mapping.
				switch (response.StatusCode)
				{
					case ResponseState.StatusCode.InvalidCredentials:
						return ConnectResultCode.ClientPairingDenied;

					case ResponseState.StatusCode.RegistrationRequested:
						return ConnectResultCode.ClientPairingDenied;
				}

				return ConvertResponseCodeToConnectResult(response.StatusCode);
			}

			#endregion

			// Success means the pairing request was accepted; ConnectAuthenticateClient then waits
			// until it is confirmed.
			Logger.Info(
				$"[{GetType().Name}.{nameof(StartDevicePairing)}] Started pairing for '{deviceId}' successfully."
			);

			return ConnectResultCode.Success;
		}

		/// <summary>
		///     Gets the initial API configuration to use to connect to a boiler with a <see cref="CommunicationType.RestClient" />
		///     connection.
		/// </summary>
		/// <param name="connectArguments">The connection arguments.</param>
		/// <param name="trainingCenterType">Whether a connection to a training center should be established.</param>
		/// <returns>The API configuration to use.</returns>
		private static ApiConfiguration GetInitialApiConfiguration(ConnectArguments connectArguments,
			TrainingCenterType trainingCenterType
		)
		{
			// The endpoint comes from the connection arguments and the training center setting;
			// the API key is null and the timeout is 15 s.
			return new ApiConfiguration(
				EndpointConfiguration.GetApiEndpoint(connectArguments, trainingCenterType), null
			)
			{ Timeout = TimeSpan.FromMilliseconds(15_000) };
		}

		/// <summary>
		///     Converts the given configuration to a configuration to use as default configuration for a boiler with a
		///     <see cref="CommunicationType.RestClient" /> connection.
		/// </summary>
		/// <param name="baseConfig">The config to convert.</param>
		/// <returns>The converted config.</returns>
		private static ApiConfiguration GetDefaultApiConfiguration(ApiConfiguration baseConfig)
		{
			// Throws on null rather than returning a configuration without an endpoint.
			if (baseConfig == null) { throw new ArgumentNullException(nameof(baseConfig)); }

			// The default key is set on a clone, leaving the passed configuration as it was.
			var newConfig = baseConfig.Clone();

			// Decrypt constant default API key
			var apiKey = AesOperation.DecryptString(
				Encoding.UTF8.GetString(Convert.FromBase64String(Konstanten.DefaultApiKey)),
				"DEFAULT_API_KEY_PASSWORD_PLACEHOLDER"
			);
			// The key comes from the Base64 constant, decoded as UTF-8 text and passed with the
			// fixed password to AesOperation.DecryptString.
			newConfig.ApiKey = apiKey;

			return newConfig;
		}

		/// <summary>
		///     Initializes the API functionality to use.
		/// </summary>
		/// <param name="version">The version to load.</param>
		/// <param name="configuration">The API configuration to use.</param>
		private void InitializeRestApi(Version version, ApiConfiguration configuration)
		{
			// Both arguments are required; null throws before Context is touched.
			if (version == null) { throw new ArgumentNullException(nameof(version)); }

			if (configuration == null) { throw new ArgumentNullException(nameof(configuration)); }

			var currentApi = Context.RestApiImpl;
			// A matching version only swaps the configuration on the existing instance: current
			// 2.1.0 with device 2.1.0 keeps the instance, device 3.0.0 creates a new one below.
			if (currentApi != null && currentApi.Version.Equals(version))
			{
				// Only update configuration
				currentApi.UpdateConfiguration(configuration);

				return;
			}

			if (currentApi != null)
			{
				Logger.Info(
					$"[{GetType().Name}.{nameof(InitializeRestApi)}] Switching from version {currentApi.Version.ToString(3) ?? "-"} to {version.ToString(3)}"
				);
			}

			// The factory receives the version, configuration and Context.
			currentApi = RestApiFactory.GetApi(version, configuration, Context);
			// A null result is logged but still stored on Context, where the checks in
			// ConnectInitializeApiClientAsync turn it into Error.
			if (currentApi == null)
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(InitializeRestApi)}] Result was null."
				);
			}

			// The new or null instance replaces the previous one on Context.
			Context.RestApiImpl = currentApi;
		}

		/// <summary>
		///     Initializes the model API protocol functionality to use.
		/// </summary>
		/// <param name="version">The version to load.</param>
		/// <param name="modelApiDtoConverter">The data parser to use.</param>
		private void InitializeModelApiProtocol(Version version, IModelApiDtoConverter modelApiDtoConverter)
		{
			// Both arguments are required; null throws.
			if (version == null) { throw new ArgumentNullException(nameof(version)); }

			if (modelApiDtoConverter == null)
			{
				throw new ArgumentNullException(nameof(modelApiDtoConverter));
			}

			var currentModelApi = Context.ModelApiImpl;
			// For a matching protocol version the instance is kept and only its converter may be
			// swapped.
			if ((currentModelApi != null) && currentModelApi.Version.Equals(version))
			{
				// Use only update to data parser if required
				var currentModelApiDataParser = currentModelApi.DtoConverter;
				// Compares references: the converter is replaced only when the current one exists
				// and is a different object.
				if ((currentModelApiDataParser != null) && (currentModelApiDataParser != modelApiDtoConverter))
				{
					// System.Version reports Build as -1 when it is not set, so a version such as
					// 1.4 is logged with two parts and 1.4.2 with three.
					Logger.Info(
						$"[{GetType().Name}.{nameof(InitializeModelApiProtocol)}] Switching data parser version from {currentModelApiDataParser.Version.ToString(currentModelApiDataParser.Version.Build >= 0 ? 3 : 2) ?? "-"} to {modelApiDtoConverter.Version.ToString(modelApiDtoConverter.Version.Build >= 0 ? 3 : 2)}"
					);

					currentModelApi.DtoConverter = modelApiDtoConverter;
				}

				return;
			}

			if (currentModelApi != null)
			{
				Logger.Info(
					$"[{GetType().Name}.{nameof(InitializeModelApiProtocol)}] Switching from version {currentModelApi.Version.ToString(3) ?? "-"} to {version.ToString(3)}"
				);
			}

			// A different or missing version gets a new protocol instance from the factory, built
			// around the given converter.
			currentModelApi = ModelApiProtocolFactory.GetApi(Context, version, modelApiDtoConverter);
			if (currentModelApi == null)
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(InitializeModelApiProtocol)}] Result was null."
				);
			}

			// As with the REST API, a null result is stored and caught by the checks in
			// ConnectInitializeApiClientAsync.
			Context.ModelApiImpl = currentModelApi;
		}

		/// <summary>
		///     Initializes the model API DTO converter functionality to use.
		/// </summary>
		/// <param name="version">The version to load.</param>
		/// <returns>The loaded data parser</returns>
		private async Task<IModelApiDtoConverter> InitializeModelApiDtoConverterAsync(Version version)
		{
			// Null throws before any converter is looked up.
			if (version == null) { throw new ArgumentNullException(nameof(version)); }

			// The current converter is taken from the model API protocol on Context, if one
			// exists.
			var currentModelApiDataParser = Context.ModelApiImpl?.DtoConverter;
			// Reusing a converter of the same version avoids loading it again through the factory.
			if ((currentModelApiDataParser != null) && currentModelApiDataParser.Version.Equals(version))
			{
				return currentModelApiDataParser;
			}

			if (currentModelApiDataParser != null)
			{
				Logger.Info(
					$"[{GetType().Name}.{nameof(InitializeModelApiDtoConverterAsync)}] Switching from version {currentModelApiDataParser.Version.ToString(currentModelApiDataParser.Version.Build >= 0 ? 3 : 2) ?? "-"} to {version.ToString(version.Build >= 0 ? 3 : 2)}"
				);
			}

			// Loaded asynchronously from the factory with the version and Context.
			var result = await ModelApiDtoConverterFactory.GetConverterAsync(version, Context).ConfigureAwait(false);
			if (result == null)
			{
				Logger.Fatal(
					$"[{GetType().Name}.{nameof(InitializeModelApiDtoConverterAsync)}] Result was null."
				);
			}

			// May return null; the caller passes it on, and InitializeModelApiProtocol throws
			// ArgumentNullException for a null converter.
			return result;
		}

		/// <summary>
		///     Decodes a given JWT token.
		/// </summary>
		/// <param name="jwtToken">The token to decode.</param>
		/// <param name="sessionId">The session ID of the token (out-param).</param>
		/// <returns>Whether the parameters were extracted successfully.</returns>
		private bool DecodeJwtToken(string jwtToken, out string sessionId)
		{
			try
			{
				// Finds the first claim whose type equals sessionId, ignoring case.
				var claim = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler()
						.ReadJwtToken(jwtToken).Claims
					.FirstOrDefault(x => "sessionId".Equals(x.Type, StringComparison.OrdinalIgnoreCase));

				sessionId = claim?.Value;

				// A missing, empty or blank claim value counts as failure.
				if (string.IsNullOrWhiteSpace(sessionId))
				{
					Logger.Fatal(
						$"[{GetType().Name}.{nameof(DecodeJwtToken)}] No session ID claim found!"
					);

					return false;
				}

				return true;
			}
			catch (Exception e)
			{
				Logger.Error(
					$"[{GetType().Name}.{nameof(DecodeJwtToken)}] An exception was thrown.", e
				);

				// A null or malformed token throws inside the handler; the exception is caught and
				// reported as a failed decode.
				sessionId = null;
				return false;
			}
		}

		/// <summary>
		/// Measures the boiler clock's offset from the client clock without changing either; the
		/// offset is returned only on Success.
		/// </summary>
		private ConnectResultCode GetTimeDifference(out TimeSpan timeDiff, IRestApi restApi, CancellationToken cancellationToken)
		{
			// Taken before the request, so the round-trip time is included in the difference.
			var localTime = DateTime.UtcNow;
			var response = restApi.ProcessRequest(
				new GetSystemDateTimeRequest(cancellationToken)
			);

			// Any status other than Ok fails this step.
			if (response.StatusCode != ResponseState.StatusCode.Ok)
			{
				Logger.Error(
					$"[{GetType().Name}.{nameof(ConnectSynchronizeTime)}] Failed to request current system time"
				);

				// A zero offset on failure; the caller does not store it in that case.
				timeDiff = default;
				return ConvertResponseCodeToConnectResult(response.StatusCode);
			}

			// The boiler's current time from the response.
			var serverTime = response.DateTime;

			// Calculate time difference
			timeDiff = serverTime.Subtract(localTime);

			// The magnitude is compared, so both directions warn: +12 s (12,000 ms) reaches the
			// 10,000 ms limit, while -3 s does not.
			if (Math.Abs(timeDiff.TotalMilliseconds) >= TIME_DIFF_MS_LOG_WARNING)
			{
				Logger.Warn(
					$"[{GetType().Name}.{nameof(ConnectSynchronizeTime)}] Time difference: {timeDiff}"
				);
			}

			// Success is returned even when the warning was logged.
			return ConnectResultCode.Success;
		}

		#endregion
	}
}
