/*
 * ConnectAsync brings up a session with a boiler controller through a fixed chain of steps:
 * version check, boiler type, boiler and customer data, cache key and licence check, cache
 * preparation, language, time, login, data loading and initial values. Each step returns a
 * ConnectResultCode, and the first code other than Success is returned at once, so later steps are
 * skipped. The steps share state through _context, _cacheDao and _dataService.
 * ConnectAskUserForRequiredIds keeps the link alive with pings while the user is asked for IDs,
 * and SetCustomerInformation writes customer fields to the device as string values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using ZENROVEX.MVVM.Command;
using Communication.Common.Api;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Caching;
using Communication.Common.Client;
using Communication.Common.Data.Collections;
using Communication.Common.Service;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.Caching;
using Communication.Legacy.Ibn.Data;
using Communication.Legacy.InternalApi;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.Service;
using Communication.Legacy.State;
using Communication.Legacy.Util;
using GalaSoft.MvvmLight.Ioc;

namespace Communication.Legacy.Client
{
	internal sealed partial class ApiClient : IApiClient, IBoilerApi, IBoilerTriggeredMessageCallback, IDisposable
	{
		/// <summary>
		/// Math.Min(2500, 2500) is 2500, so the routine-request timer first fires 2.5 s after a
		/// successful connect and then repeats every 2.5 s.
		/// </summary>
		private static readonly int SCHEDULE_ROUTINE_REQUESTS_AFTER_MS = Math.Min(2500, 2500);

		public Task<ConnectResultCode> ConnectAsync(EventHandler<ConnectProgressEventArgs> progressEventHandler, ConnectArguments arguments, CancellationToken cancellationToken)
		{
			return TaskUtilities.RunWithAccessToNotus(async delegate
			{
				lock (_context.SyncRoot)
				{
					// Marks the connect as started under the context lock before any traffic to
					// the device.
					_context.InitialConnectStatus = InitialConnectStates.Started;
				}
				Common.Data.Version controllerVersion;
				// Declared outside the try so the finally block can read it; it stays false if a
				// step returns before DeleteCacheIfNecessary runs.
				bool newIndexBasedCacheCreated2 = false;
				try
				{
					progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.ConnectToDevice));
					ConnectResultCode connectResultCode;
					// The controller version read here is used later for enabling features, the
					// standalone-group check, the cached configuration snapshot and the cache
					// deletion decision.
					if ((connectResultCode = ConnectGetVersionAndCheckCompatibility(ConnectedControllerType, cancellationToken, out controllerVersion)) != ConnectResultCode.Success)
					{
						return connectResultCode;
					}
					EnableFeaturesForController(arguments, controllerVersion);
					progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.GetBasicBoilerInformation));
					if ((connectResultCode = ConnectGetBoilerType(ConnectedControllerType, out var boilerTypeInfo, progressEventHandler, cancellationToken)) != ConnectResultCode.Success)
					{
						return connectResultCode;
					}
					BoilerType = boilerTypeInfo;
					_logger.Info("Connected boiler type: " + boilerTypeInfo);
					if ((connectResultCode = ConnectGetBoilerAndCustomerInfo(controllerVersion, progressEventHandler, out var boilerInformation, out var customerInformation, cancellationToken)) != ConnectResultCode.Success)
					{
						return connectResultCode;
					}
					BoilerInformation = boilerInformation;
					// Only Dev3 controllers whose version maps to Sps4000Pp65 count as standalone
					// group members; for them the cache key uses BoilerId instead of
					// ManufacturerId.
					bool isStandaloneGroupMember = (ConnectedControllerType == BoilerControllerType.Dev3) && LegacySoftwareVersionDeviceTypesMapping.IsSps4000Pp65(controllerVersion);
					CacheKey = new CacheKey(ConnectedControllerType, isStandaloneGroupMember ? boilerInformation.BoilerId : boilerInformation.ManufacturerId, isStandaloneGroupMember);
					// The connect is rejected if the new key equals any blocked key; an empty
					// BlockedCacheKeys list lets every key through.
					if (arguments.BlockedCacheKeys.Any((CacheKey x) => x == CacheKey))
					{
						_logger.Error("[ApiClient.ConnectAsync] Already connected to a device with the same manufacturer/boiler ID.");
						return ConnectResultCode.CacheKeyAlreadyInUse;
					}
					// The licence callback is optional; when it is null, the licence check is
					// skipped.
					if (arguments.IsControllerIdLicensedCallbackAsync != null && !(await arguments.IsControllerIdLicensedCallbackAsync(boilerInformation, customerInformation)))
					{
						return ConnectResultCode.ControllerIdNotLicensed;
					}
					CachedBoilerConfiguration cachedBoilerConfiguration;
					// Takes the configuration snapshot under its lock so it is not read while
					// another thread changes it.
					lock (_boilerConfigurationLock)
					{
						cachedBoilerConfiguration = new CachedBoilerConfiguration(controllerVersion, _boilerConfiguration);
					}
					_cacheDao = new LegacyCacheDao(CacheKey, arguments.Language, _logger);
					bool deletedCache2;
					ConnectResultCode connectResultCode2;
					// The out values report whether the old cache was deleted and whether a new
					// index-based cache was created; a false return ends the connect as
					// ErrorDuringProtocolProcessing.
					if (!DeleteCacheIfNecessary(arguments, controllerVersion, cachedBoilerConfiguration, out deletedCache2, out newIndexBasedCacheCreated2, 5, 1000))
					{
						return ConnectResultCode.ErrorDuringProtocolProcessing;
					}
					if (newIndexBasedCacheCreated2)
					{
						_logger.Warn("[ConnectAsync] Index-based cache mismatch!");
					}
					if ((connectResultCode2 = ConnectSetTextLanguage(arguments, cancellationToken)) != ConnectResultCode.Success)
					{
						return connectResultCode2;
					}
					if ((connectResultCode2 = ConnectSynchronizeTime(arguments, progressEventHandler, cancellationToken)) != ConnectResultCode.Success)
					{
						return connectResultCode2;
					}
					if ((connectResultCode2 = ConnectLoginUser(arguments, progressEventHandler, cancellationToken, out var resultPermission)) != ConnectResultCode.Success)
					{
						return connectResultCode2;
					}
					CurrentPermission = resultPermission;
					IReadOnlyList<ParameterListEntryReply> allParameterValues;
					if ((connectResultCode2 = ConnectLoadRequiredData(progressEventHandler, out allParameterValues, cancellationToken)) != ConnectResultCode.Success)
					{
						return connectResultCode2;
					}
					progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadBoilerInformation));
					if ((connectResultCode2 = ConnectProcessReceivedData(_context.BoilerControllerType, cancellationToken)) != ConnectResultCode.Success)
					{
						return connectResultCode2;
					}
					// The stored cache configuration is rewritten only after a deletion; if saving
					// fails, the error is logged and the connect still continues.
					if (deletedCache2 && !_cacheDao.SetStoredCacheConfiguration(cachedBoilerConfiguration, 3, 500))
					{
						_logger.Error("Failed to save cache configuration. Everything probably will be loaded again the next time.");
					}
					// The data service is created only after the received data has been processed,
					// and before the initial values are loaded.
					_dataService = LegacyValueDataService.CreatePartialInitialized(_connectionProxy);
					IReadOnlyList<string> valueIdsToLoad = ConnectGetInitialValueIdsToLoad();
					if ((connectResultCode2 = ConnectLoadInitialValues(progressEventHandler, valueIdsToLoad, allParameterValues, cancellationToken)) != ConnectResultCode.Success)
					{
						return connectResultCode2;
					}
					// Health checks and the routine timer start only once every step above has
					// returned Success.
					_internalApi.EnableHealthChecksAndNewErrorLogsTrigger(enable: true);
					_scheduleRoutineRequestsTimer = new Timer(ScheduleRoutineRequest, null, SCHEDULE_ROUTINE_REQUESTS_AFTER_MS, SCHEDULE_ROUTINE_REQUESTS_AFTER_MS);
					return ConnectResultCode.Success;
				}
				finally
				{
					// The finally block runs on every exit, including early returns and
					// exceptions. A Dev3 request that created a new index-based cache therefore
					// asks the user to confirm even if a later step failed. The prompt is
					// fire-and-forget, so it does not delay the connect result.
					if (newIndexBasedCacheCreated2 && arguments.ControllerType == BoilerControllerType.Dev3)
					{
						Task.Run(async delegate
						{
							await SimpleIoc.Default.GetInstance<IUserInputService>().ConfirmIndexBasedCacheMismatchAsync(arguments.ConnectionId, arguments.ToConnectionString(true));
						}).FireAndForgetSafeAsync();
					}
				}
			}, cancellationToken);
		}

		/// <summary>
		/// Waits for the user to supply customer and boiler IDs while a background loop pings the
		/// controller every 250 ms, so the connection does not drop during the wait.
		/// </summary>
		private async Task<GetCustomerAndBoilerInformationResult> ConnectAskUserForRequiredIds(GetCustomerAndBoilerInformationRequest request, CancellationToken cancellationToken)
		{
			Task<GetCustomerAndBoilerInformationResult> userInputTask = SimpleIoc.Default.GetInstance<IUserInputService>().GetUserAndBoilerInformationAsync(request, cancellationToken);
			bool keepAlive = true;
			Task<bool> keepAliveTask = Task.Run(delegate
			{
				while (keepAlive)
				{
					try
					{
						// Ping errors and ping exceptions are only logged; the loop keeps running
						// until keepAlive is cleared.
						ErrorCode errorCode = _internalApi.RequestPing(cancellationToken);
						if (errorCode != 0)
						{
							_logger.Warn("[" + "ConnectAskUserForRequiredIds" + "] Ping for keep-alive: " + errorCode.ToString() + ".");
						}
					}
					catch (Exception ex)
					{
						_logger.Warn("[ConnectAskUserForRequiredIds] Ping for keep-alive caused an exception: " + ex.Message);
					}
					// Checks the flag again so that no final sleep happens once the wait has
					// ended.
					if (keepAlive)
					{
						Thread.Sleep(250);
					}
				}
				return true;
			});
			GetCustomerAndBoilerInformationResult result = null;
			try
			{
				result = await userInputTask;
			}
			finally
			{
				// Clearing the flag in the finally block stops the ping loop even when the user
				// task throws. The ping task is awaited only for a non-null result, so a null
				// result or an exception returns without waiting for the last ping.
				keepAlive = false;
				if (result != null)
				{
					await keepAliveTask;
				}
			}
			return result;
		}

		private ErrorCode SetCustomerInformation(CustomerInformation information)
		{
			// Null information is treated as nothing to write and reports Success.
			if (information == null)
			{
				return ErrorCode.Success;
			}
			ValueReferencesCache valueReferences = _context.ValueReferences;
			List<(IValueDescriptor, string)> obj = new List<(IValueDescriptor, string)>
			{
				(valueReferences.CustomerLastName, information.LastName),
				(valueReferences.CustomerFirstName, information.FirstName)
			};
			// A null Address yields null values here, and the filter below then drops them.
			obj.Add((valueReferences.CustomerAddressStreet, information.Address?.Street));
			obj.Add((valueReferences.CustomerAddressPostalCode, information.Address?.ZipCode));
			obj.Add((valueReferences.CustomerAddressCity, information.Address?.City));
			// A pair is skipped when its descriptor is missing from ValueReferences or its value
			// is null. The rest are written in list order: last name, first name, street, postal
			// code, then city. The first non-zero error is returned, and fields already written
			// stay set.
			foreach (var item in obj.Where<(IValueDescriptor, string)>(((IValueDescriptor Descriptor, string Value) x) => x.Descriptor != null && x.Value != null))
			{
				IValueDescriptor item2 = item.Item1;
				string item3 = item.Item2;
				StringValue value = new StringValue(item2.Id, DateTime.Now, item3, isEditable: true);
				IValue changedValue;
				ErrorCode errorCode = _internalApi.SetValue(value, CancellationToken.None, out changedValue);
				if (errorCode != 0)
				{
					return errorCode;
				}
				// While _dataService is still null, the changed value is written but not forwarded
				// to the data service.
				_dataService?.OnValueUpdateReceived(changedValue);
			}
			return ErrorCode.Success;
		}
	}
}
