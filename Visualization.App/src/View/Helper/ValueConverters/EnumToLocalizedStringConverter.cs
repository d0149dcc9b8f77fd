/*
 * Turns enum values shown in WPF bindings into display text taken from the shared
 * ViewLocalizationManager. The public static Convert(object) picks a branch by the value's runtime
 * type. Most enum types go to a private overload, while error state, severity and group go
 * straight to methods on the manager. Any other value is returned unchanged. Each overload chooses
 * its own fallback for members it does not list: the enum itself, an empty string, a generic login
 * error text or the enum's name. ConvertBack does nothing, so the converter only works in one
 * direction.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Client;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Facility.Db.Client.Queue;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ConnectionEstablishment;
using Visualization.App.Model.Diagnosis.Errors;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.View.Helper.ValueConverters
{
    internal class EnumToLocalizedStringConverter : IValueConverter
    {
        /// <summary>
        /// The converter keeps no per-instance state, so this one shared instance can serve every
        /// binding or code caller.
        /// </summary>
        public static readonly EnumToLocalizedStringConverter INSTANCE = new();
        /// <summary>
        /// Captured once when the type is initialized. Texts are read from its properties on each
        /// conversion and are not cached here.
        /// </summary>
        private static readonly ViewLocalizationManager LOCALIZATION = ViewLocalizationManager.Instance;
        /// <summary>
        /// targetType, parameter and culture are ignored; the language comes only from the
        /// localization manager.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value);
        }

        /// <summary>
        /// Returning Binding.DoNothing leaves the source untouched, so edits in the view never flow
        /// back as enum values.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        /// <summary>
        /// Static entry point that code can call without a binding. A null value matches no type
        /// pattern and falls to the discard arm, so it comes back as null. A value of any unlisted
        /// type, such as a plain int, is also returned unchanged for the view to display as is.
        /// </summary>
        public static object Convert(object value)
        {
            // The enum overloads take their argument by "in" reference; FdbRequestType is the only
            // one passed by value, because its overload has no "in" parameter.
            return value switch
            {
                ValueCategory vc => Convert(in vc),
                FontSize fs => Convert(in fs),
                ErrorEntryState state => LOCALIZATION.GetLocalizedErrorState(in state),
                Severity severity => LOCALIZATION.GetLocalizedErrorSeverity(in severity),
                ErrorGroup group => LOCALIZATION.GetLocalizedErrorGroup(in group),
                ConnectResultCode connectResultCode => Convert(in connectResultCode),
                ChangeUserState changeUserState => Convert(in changeUserState),
                Permission permission => Convert(in permission),
                ManualValueDirectionMode directionMode => Convert(in directionMode),
                ConnectStage stage => Convert(in stage),
                FdbRequestType requestType => Convert(requestType),
                _ => value,
            };
        }


        #region conversion function

        /// <summary>
        /// Several categories share one text. None, Other and Mechanism all show the "other" text,
        /// and Menu and ReadWrite both show the parameter text. An unlisted category is returned as
        /// the enum value itself, so the view shows its member name, not a translated string.
        /// </summary>
        private static object Convert(in ValueCategory category)
        {
            return category switch
            {
                ValueCategory.None => LOCALIZATION.TXT_VALUE_CATG_OTHER,
                ValueCategory.ActualValue => LOCALIZATION.TXT_VALUE_CATG_CURRENT_VALUE,
                ValueCategory.DigitalInput => LOCALIZATION.TXT_VALUE_CATG_DIGITAL_INPUT,
                ValueCategory.DigitalOutput => LOCALIZATION.TXT_VALUE_CATG_DIGITAL_OUTPUT,
                ValueCategory.AnalogOutput => LOCALIZATION.TXT_VALUE_CATG_ANALOG_OUTPUT,
                ValueCategory.Manual => LOCALIZATION.TXT_VALUE_CATG_MANUAL_OPERATION,
                ValueCategory.Menu => LOCALIZATION.TXT_VALUE_CATG_PARAMETER,
                ValueCategory.ReadWrite => LOCALIZATION.TXT_VALUE_CATG_PARAMETER,
                ValueCategory.Other => LOCALIZATION.TXT_VALUE_CATG_OTHER,
                ValueCategory.HeatingTime => LOCALIZATION.TXT_VALUE_HEATING_TIME,
                ValueCategory.State => LOCALIZATION.TXT_VALUE_CATG_STATE,
                ValueCategory.Mechanism => LOCALIZATION.TXT_VALUE_CATG_OTHER,
                ValueCategory.Counter => LOCALIZATION.TXT_VALUE_CATG_COUNTERS,
                ValueCategory.OperatingHours => LOCALIZATION.TXT_VALUE_CATG_OPERATING_HOURS,
                _ => category,
            };
        }
        /// <summary>
        /// An unlisted size is returned as the enum value itself, so it displays by member name,
        /// not as an empty field.
        /// </summary>
        private static object Convert(in FontSize fontSize)
        {
            return fontSize switch
            {
                FontSize.Default => LOCALIZATION.ENUM_FONT_SIZE_DEFAULT,
                FontSize.Small => LOCALIZATION.ENUM_FONT_SIZE_SMALL,
                FontSize.ExtraSmall => LOCALIZATION.ENUM_FONT_SIZE_EXTRA_SMALL,
                FontSize.Large => LOCALIZATION.ENUM_FONT_SIZE_LARGE,
                FontSize.ExtraLarge => LOCALIZATION.ENUM_FONT_SIZE_EXTRA_LARGE,
                _ => fontSize,
            };
        }

        /// <summary>
        /// Success, Cancelled and PreconditionFailed map to an empty string, so no error line
        /// appears for them. Any code not listed, for example a newly added member, shows the same
        /// text as UnknownError, not an empty string. ConnectionATimeout shows the no-connection
        /// text, while ConnectionFailure shows the connection-lost text.
        /// </summary>
        private static object Convert(in ConnectResultCode connectResultCode)
        {
            return connectResultCode switch
            {
                ConnectResultCode.Success => string.Empty,
                ConnectResultCode.UnknownError => LOCALIZATION.TXT_LOGIN_ERR_UNKNOWN,
                ConnectResultCode.Cancelled => string.Empty, // No error message here
                ConnectResultCode.ConnectionFailure => LOCALIZATION.TXT_LOGIN_ERR_CONNECTION_LOST,
                ConnectResultCode.ConnectionATimeout => LOCALIZATION.TXT_LOGIN_ERR_NO_CONNECTION,
                ConnectResultCode.ProtocolError => LOCALIZATION.TXT_LOGIN_ERR_PROTOCOL_ERROR,
                ConnectResultCode.VersionIncompatible => LOCALIZATION.TXT_LOGIN_ERR_INCOMPATIBLE,
                ConnectResultCode.WrongCredentials => LOCALIZATION.TXT_LOGIN_ERR_WRONG_CREDENTIALS,
                ConnectResultCode.ActionCancelled => LOCALIZATION.TXT_ACTION_CANCELLED,
                ConnectResultCode.LanguageFileError => LOCALIZATION.TXT_LOGIN_ERR_LANGUAGE_FILE,
                ConnectResultCode.ConflictingConnection => LOCALIZATION.TXT_LOGIN_ERR_CONFLICTING_CONNECTION,
                ConnectResultCode.InterfaceError => LOCALIZATION.TXT_LOGIN_ERR_INTERFACE,
                ConnectResultCode.NoLicense => LOCALIZATION.TXT_LOGIN_ERR_NO_LICENSE,
                ConnectResultCode.PreconditionFailed => string.Empty, // This is no user error message so no information yet.
                ConnectResultCode.ProtocolOutdated => LOCALIZATION.TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_DEVICE_PROTOCOL_OUTDATED,
                ConnectResultCode.ServiceToolOutdated => LOCALIZATION.TXT_CONNECT_ERR_VERSION_INCOMPATIBLE_VISU_UPDATE_REQUIRED,
                ConnectResultCode.InvalidServerCertificate => LOCALIZATION.TXT_CONNECT_ERR_INVALID_SERVER_CERT,
                ConnectResultCode.LicenseExpired => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_EXPIRED,
                ConnectResultCode.LicenseNotValidYet => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_NOT_VALID_YET,
                ConnectResultCode.LicenseInvalidContent => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT,
                ConnectResultCode.LicenseInvalidCertificate => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_CERTIFICATE,
                ConnectResultCode.LicenseNoRootCA => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_NO_ROOT_CA,
                ConnectResultCode.LicenseInvalidSignature => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_SIGNATURE,
                ConnectResultCode.LicenseLoadFailed => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_LOAD_FAILED,
                ConnectResultCode.LicenseNotAllowedDomainRestriction => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_RESTRICTION_DOMAIN,
                ConnectResultCode.SystemLocked => LOCALIZATION.TXT_LOGIN_ERR_SYSTEM_LOCKED,
                ConnectResultCode.MissingDeviceId => LOCALIZATION.TXT_LOGIN_ERR_MISSING_DEVICE_ID,
                ConnectResultCode.PairingFailed => LOCALIZATION.TXT_LOGIN_ERR_PAIRING_FAILED,
                ConnectResultCode.InvalidLicenseControllerTime => LOCALIZATION.TXT_LOGIN_INVALID_LICENSE_CONTROLLER_TIME,
                _ => LOCALIZATION.TXT_LOGIN_ERR_UNKNOWN,
            };
        }

        /// <summary>
        /// Only failure states produce text. None, Authenticate, Cancelling, Cancelled, Success and
        /// any unlisted state all yield an empty string, so while a login is running nothing is
        /// shown. Timeout reuses the no-connection text of the connect flow. The license states
        /// share their texts with the matching ConnectResultCode members, so both paths show
        /// identical messages.
        /// </summary>
        private static object Convert(in ChangeUserState changeUserState)
        {
            return changeUserState switch
            {
                ChangeUserState.None => string.Empty,
                ChangeUserState.Authenticate => string.Empty, // If Authenticate, the login process has been started and no error text is displayed
                ChangeUserState.InvalidCredentials => LOCALIZATION.TXT_LOGIN_ERR_WRONG_CREDENTIALS,
                ChangeUserState.Cancelling => string.Empty, // No error message here
                ChangeUserState.Cancelled => string.Empty, // No error message here
                ChangeUserState.Timeout => LOCALIZATION.TXT_LOGIN_ERR_NO_CONNECTION,
                ChangeUserState.UnknownError => LOCALIZATION.TXT_LOGIN_ERR_UNKNOWN,
                ChangeUserState.LicenseInvalidContent => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT,
                ChangeUserState.LicenseNotValidYet => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_NOT_VALID_YET,
                ChangeUserState.LicenseExpired => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_EXPIRED,
                ChangeUserState.LicenseInvalidCertificate => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_CERTIFICATE,
                ChangeUserState.LicenseNoRootCA => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_NO_ROOT_CA,
                ChangeUserState.LicenseInvalidSignature => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_INVALID_SIGNATURE,
                ChangeUserState.LicenseLoadFailed => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_LOAD_FAILED,
                ChangeUserState.LicenseNotAllowedDomainRestriction => LOCALIZATION.TXT_LOGIN_ERR_LICENSE_RESTRICTION_DOMAIN,
                ChangeUserState.Success => string.Empty,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Several permission levels collapse onto one label: User and Operator both show the
        /// customer text, and Service and Maintenance both show the service text. Restricted shows
        /// the "nobody" text, and an unlisted level shows nothing.
        /// </summary>
        private static object Convert(in Permission permission)
        {
            return permission switch
            {
                Permission.Guest => LOCALIZATION.TXT_PERM_EVERYONE,
                Permission.User => LOCALIZATION.TXT_PERM_CUSTOMER,
                Permission.Operator => LOCALIZATION.TXT_PERM_CUSTOMER,
                Permission.Expert => LOCALIZATION.TXT_PERM_EXPERT,
                Permission.Service => LOCALIZATION.TXT_PERM_SERVICE,
                Permission.Maintenance => LOCALIZATION.TXT_PERM_SERVICE,
                Permission.Programmer => LOCALIZATION.TXT_PERM_DEVELOPER,
                Permission.Restricted => LOCALIZATION.TXT_PERM_NOBODY,
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Only the three listed modes have a label; any other value displays as an empty string.
        /// </summary>
        private static object Convert(in ManualValueDirectionMode directionMode)
        {
            return directionMode switch
            {
                ManualValueDirectionMode.StopMode => LOCALIZATION.TXT_DIRECTION_MODE_STOP,
                ManualValueDirectionMode.Open => LOCALIZATION.TXT_DIRECTION_MODE_OPEN,
                ManualValueDirectionMode.Close => LOCALIZATION.TXT_DIRECTION_MODE_CLOSE,
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Progress text for each connection stage. ReadFinalLicense joins the pairing text and the
        /// waiting-for-confirmation text with Environment.NewLine, so the view shows two lines. An
        /// unlisted stage shows nothing.
        /// </summary>
        private static object Convert(in ConnectStage stage)
        {
            return stage switch
            {
                ConnectStage.Connect => LOCALIZATION.TXT_LOGIN_CONNECTING,
                ConnectStage.Authenticate => LOCALIZATION.TXT_LOGIN_AUTHENTICATING,
                ConnectStage.LoadUserData => LOCALIZATION.TXT_LOGIN_LOADING_MENU,
                ConnectStage.ReadValueInfos => LOCALIZATION.TXT_LOGIN_LOADING_VAL_INFO,
                ConnectStage.ReadValueData => LOCALIZATION.TXT_LOGIN_LOADING_VALUES,
                ConnectStage.ExecuteUpdates => LOCALIZATION.TXT_LOGIN_PROCESSING_DATA,
                ConnectStage.CheckTime => LOCALIZATION.TXT_LOGIN_CHECK_TIME,
                ConnectStage.SyncTime => LOCALIZATION.TXT_LOGIN_SYNC_TIME,
                ConnectStage.LoadGeneralData => LOCALIZATION.TXT_LOGIN_LOADING_INITIAL_DATA,
                ConnectStage.LoadLanguageFile => LOCALIZATION.TXT_LOGIN_LOADING_LANGUAGE_FILE,
                ConnectStage.LoadErrorLogs => LOCALIZATION.TXT_LOGIN_LOADING_LOGS,
                ConnectStage.ReadPairOperationId => LOCALIZATION.TXT_LOGIN_PAIR,
                ConnectStage.ReadFinalLicense => LOCALIZATION.TXT_LOGIN_PAIR + Environment.NewLine + LOCALIZATION.TXT_LOGIN_PAIR_WAITING_FOR_CONFIRMATION,
                ConnectStage.TransmitUniqueDeviceIds => LOCALIZATION.TXT_LOGIN_SET_IDS,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Unlike the other overloads, this one returns a string in every case. An unlisted request
        /// type falls back to ToString(), so it still shows its member name.
        /// </summary>
        private static string Convert(FdbRequestType requestType)
        {
            return requestType switch
            {
                FdbRequestType.PutContent => LOCALIZATION.FDB_REQUEST_TYPE_PUT_CONTENT,
                FdbRequestType.PutLegacyErrorLogs => LOCALIZATION.FDB_REQUEST_TYPE_PUT_LEGACY_ERROR_LOG,
                FdbRequestType.PutLegacyIbn => LOCALIZATION.FDB_REQUEST_TYPE_PUT_LEGACY_IBN,
                FdbRequestType.RequestLastLegacyIbn => LOCALIZATION.FDB_REQUEST_TYPE_REQUEST_LAST_LEGACY_IBN,
                _ => requestType.ToString(),
            };
        }

        #endregion conversion function
    }
}
