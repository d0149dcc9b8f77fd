/*
 * The operations a controller connection offers, with one ProcessRequest overload per request
 * type, so the static type of the request picks the operation. GetComponentsRequest.Process, for
 * one, calls ProcessRequest(this) on its ApiClient. IsFeatureSupported lets callers ask first
 * whether a controller offers an operation or one of the narrower features in ApiFeature.
 * IApiClient extends this interface with connecting, events and connection state.
 */
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.Reset;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Api.Requests.Internal;

namespace Communication.Common.Api
{
    public interface IBoilerApi
    {
        /// <summary>
        /// Takes any ApiFeature member. An alias such as IOForcing has the same value as
        /// ForceValue, so asking for either gives the same answer.
        /// </summary>
        bool IsFeatureSupported(ApiFeature feature);

        PongResponse ProcessRequest(PingRequest request);

        LoginResponse ProcessRequest(LoginRequest request);

        LogoutResponse ProcessRequest(LogoutRequest request);

        GetComponentsResponse ProcessRequest(GetComponentsRequest request);

        GetValuesResponse ProcessRequest(GetValuesRequest request);

        SetValueResponse ProcessRequest(SetValueRequest request);

        ForceValueResponse ProcessRequest(ForceValueRequest request);

        EnableForcingResponse ProcessRequest(EnableForcingRequest request);

        GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request);

        GetVersionsResponse ProcessRequest(GetVersionsRequest request);

        GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request);

        SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request);

        GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request);

        AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request);

        GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request);

        SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request);

        ResetResponse ProcessRequest(ResetRequest request);

        SetBoilerLanguageResponse ProcessRequest(SetBoilerLanguageRequest request);

        RemoteControlResponse ProcessRequest(RemoteControlRequest request);

        TriggerFunctionResponse ProcessRequest(TriggerFunctionRequest request);

        SetBoilerReleaseCodeResponse ProcessRequest(SetBoilerReleaseCodeRequest request);

        /// <summary>
        /// Internal, so only code in this assembly can call this overload; the other overloads are
        /// public.
        /// </summary>
        internal InternalTaskResponse ProcessRequest(InternalTaskRequest request);
        
        GetSystemConfigurationResponse ProcessRequest(GetSystemConfigurationRequest request);
        
        SetSystemConfigurationResponse ProcessRequest(SetSystemConfigurationRequest request);

        /// <summary>
        /// Members without an explicit value are numbered in declaration order from Ping = 0, so
        /// SetSystemConfiguration is 24 and Login is 25. Inserting or reordering a member shifts
        /// every later value, which matters wherever a feature is stored or compared as a number.
        /// </summary>
        public enum ApiFeature
        {
            Ping,
            LoginUserCode,
            LoginUserPassword,
            LoginLicenseFile,
            Logout,
            GetComponents,
            GetValues,
            SetValue,
            ForceValue,
            EnableForcing,
            GetLanguageFiles,
            GetVersions,
            GetCustomerInfo,
            SetCustomerInfo,
            GetErrorLogs,
            AcknowledgeError,
            GetSystemTime,
            SetSystemTime,
            Reset,
            SetBoilerLanguage,
            RemoteControl,
            TriggerFunction,
            SetBoilerReleaseCode,
            GetSystemConfiguration,
            SetSystemConfiguration,

            // Features only some controllers offer, named as their clients do
            Login,
            NoAuthentication,
            RegisterTriggers,
            GetConfigurationCodes,
            TestWarnings,
            UserCodeManagement,
            ZenrovexMachinesAndConfigurations,
            GetZenrovexMachines,
            IbnModulePortConfiguration,
            IbnTimeWindowConfiguration,
            IbnHeatingCurveValue,
            IbnInformationValue,
            IbnSaveConfiguration,
            IbnProcedureIdValue,
            IbnHeatingTimes,
            IbnBoilerType,
            IBNCheckLogin,
            GetInstalledPlants,
            SetInstalledPlants,
            GetMaxNumberOfProfilesAndHolidaysRequest,
            GetProfileConfigurationRequest,
            SetProfileConfigurationRequest,
            GetHolidaysConfigurationRequest,
            SetHolidaysConfigurationRequest,
            GetProfileTemplatesRequest,
            GetHolidayTemplatesRequest,
            WifiReset,

            // Other names the parts use for the features above
            ValueForcing = ForceValue,
            /// <summary>
            /// These aliases take their target's value: ValueForcing, IOForcing and DeviceForcing
            /// are all ForceValue. ToString on such a value may return any name that shares it, so
            /// compare values, not names.
            /// </summary>
            IOForcing = ForceValue,
            DeviceForcing = ForceValue,
            ForcingEnabled = EnableForcing,
            ErrorAcknowledge = AcknowledgeError
        }
    }
}
