/*
 * Holds the column captions, the timestamp and code formats, and the mappings between cell text or
 * integers and the Severity, ErrorEntryState and ErrorGroup enums. The FromString methods trim
 * their input and compare it case-insensitively against the current name and any alternative
 * spellings. On no match they log an error and return a default instead of throwing. The ToString
 * methods produce only the current names, so a file read with alternative spellings is written
 * back with the current ones. The SPS variants read the other layout, where severity is an integer
 * and state is a transition text.
 */
using Communication.Common.Api.Requests.Errors;
using Logging;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Common.Util;

namespace Visualization.App.Model.Diagnosis.Errors.IO
{
    internal static class ImportExportDefinitions
    {
        #region Header order

        /// <summary>
        /// ErrorLogCsvImporter compares the first cell of the six-column layout with this caption
        /// to recognise and skip header rows.
        /// </summary>
        public const string HEADER_COLUMN_TIMESTAMP = "Timestamp";
        /// <summary>
        /// Header caption of the timestamp column in the SPS layout, compared after quotes are
        /// removed.
        /// </summary>
        public const string HEADER_COLUMN_TIMESTAMP_SPS = "Time";
        public const string HEADER_COLUMN_ERROR_CODE = "Code";
        public const string HEADER_COLUMN_TYPE = "Type";
        public const string HEADER_COLUMN_STATE = "State";
        public const string HEADER_COLUMN_SCOPE = "Scope";
        public const string HEADER_COLUMN_MESSAGE = "Message";

        #endregion

        #region Formats

        /// <summary>
        /// The length of this pattern, 19 characters, also decides where TryParseTimestamp splits
        /// off the millisecond part.
        /// </summary>
        public const string TIMESTAMP_FORMAT = "dd.MM.yyyy HH:mm:ss";
        public const string TIMESTAMP_FORMAT_WITH_MS = "dd.MM.yyyy HH:mm:ss.fff";
        /// <summary>
        /// Standard integer format that pads to at least three digits; for example, 7 gives 007 and
        /// 1234 stays 1234.
        /// </summary>
        public const string ERROR_CODE_FORMAT = "D3";

        #endregion

        #region Severity values

        private const string SEVERITY_INFO = "Info";
        private const string SEVERITY_WARNING = "Warning";
        private const string SEVERITY_ERROR = "Error";
        private const string SEVERITY_ALERT = "Alert";

        /// <summary>
        /// Alternative spellings are accepted on import only; ToString never produces them.
        /// </summary>
        private const string SEVERITY_WARNING_LEGACY_1 = "Warnung";
        private const string SEVERITY_ERROR_LEGACY_1 = "Fehler";
        private const string SEVERITY_ALERT_LEGACY_1 = "Alarm";

        /// <summary>
        /// Integer severity codes of the SPS layout, 0 to 3 in rising order.
        /// </summary>
        private const int SEVERITY_INT_SPS_INFO = 0;
        private const int SEVERITY_INT_SPS_WARNING = 1;
        private const int SEVERITY_INT_SPS_ERROR = 2;
        private const int SEVERITY_INT_SPS_ALERT = 3;

        #endregion

        #region State values

        private const string STATE_PRESENT = "Present";
        private const string STATE_SOLVED = "Solved";
        private const string STATE_ACKNOWLEDGED = "Acknowledged";
        private const string STATE_DELETED = "Deleted";
        private const string STATE_UNKNOWN = "Unknown";

        /// <summary>
        /// In the SPS layout these appear as the target part of a transition text.
        /// </summary>
        private const string STATE_PRESENT_SPS = "ACTIVE";
        private const string STATE_SOLVED_SPS = "INACTIVE";
        private const string STATE_ACKNOWLEDGED_SPS = "ACKNOWLEDGED";

        private const string STATE_PRESENT_LEGACY_1 = "Gekommen";
        private const string STATE_PRESENT_LEGACY_2 = "Appeared";
        private const string STATE_SOLVED_LEGACY_1 = "Gegangen";
        private const string STATE_SOLVED_LEGACY_2 = "Cleared";
        private const string STATE_ACKNOWLEDGED_LEGACY_1 = "Quittiert";
        /// <summary>
        /// Matched exactly apart from case, so the trailing dot is required.
        /// </summary>
        private const string STATE_ACKNOWLEDGED_LEGACY_2 = "ACKNOWLE.";
        private const string STATE_ACKNOWLEDGED_LEGACY_3 = "Acknowledged";

        #endregion

        #region Scope / Group values

        private const string GROUP_BOILER = "Boiler";
        private const string GROUP_DELIVERY = "Delivery";
        private const string GROUP_ENVIRONMENT = "Environment";
        private const string GROUP_HYDRAULICS = "Hydraulics";
        private const string GROUP_MODULES = "Modules";
        private const string GROUP_CONNECT = "Connect";
        private const string GROUP_UPDATE = "Update";
        private const string GROUP_FACILITY = "Facility";
        private const string GROUP_MATERIAL_FEED = "MaterialFeed";
        private const string GROUP_UNKNOWN = "Unknown";

        private const string GROUP_BOILER_LEGACY_1 = "Kessel";
        private const string GROUP_DELIVERY_LEGACY_1 = "Austragung";
        private const string GROUP_ENVIRONMENT_LEGACY_1 = "Umfeld";
        private const string GROUP_ENVIRONMENT_LEGACY_2 = "Heating System";

        #endregion

        /// <summary>
        /// Throws for an enum value with no mapping, unlike the group conversion, which logs and
        /// returns Unknown.
        /// </summary>
        public static string ToString(Severity severity)
        {
            return severity switch
            {
                Severity.Info => SEVERITY_INFO,
                Severity.Warning => SEVERITY_WARNING,
                Severity.Error => SEVERITY_ERROR,
                Severity.Alert => SEVERITY_ALERT,
                _ => throw new ArgumentOutOfRangeException(nameof(severity), severity, $"Mapping for value '{severity}' not implemented!"),
            };
        }

        /// <summary>
        /// A null or blank cell matches nothing. Like any unknown text, it is logged and mapped to
        /// Error rather than Info.
        /// </summary>
        public static Severity SeverityFromString(string typeString)
        {
            var type = typeString?.Trim() ?? string.Empty;
            if (StringUtils.EqualsAnyIgnoreCase(type, SEVERITY_INFO))
            {
                return Severity.Info;
            }
            if (StringUtils.EqualsAnyIgnoreCase(type, SEVERITY_WARNING, SEVERITY_WARNING_LEGACY_1))
            {
                return Severity.Warning;
            }
            if (StringUtils.EqualsAnyIgnoreCase(type, SEVERITY_ERROR, SEVERITY_ERROR_LEGACY_1))
            {
                return Severity.Error;
            }
            if (StringUtils.EqualsAnyIgnoreCase(type, SEVERITY_ALERT, SEVERITY_ALERT_LEGACY_1))
            {
                return Severity.Alert;
            }
            Logger.Default().Error($"[{nameof(ImportExportDefinitions)}.{nameof(SeverityFromString)}] Unknown error entry type value '{typeString}'");
            return Severity.Error;
        }

        public static Severity SeverityFromIntSpsFormat(string typeIntStr)
        {
            // NumberStyles.Integer allows surrounding whitespace, so ' 2 ' parses as 2 and maps to
            // Error. A value such as '4' or 'x' is logged and also falls back to Error.
            if(!int.TryParse(typeIntStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int typeInt))
            {
                Logger.Default().Error($"[{nameof(ImportExportDefinitions)}.{nameof(SeverityFromIntSpsFormat)}] Cannot parse '{typeIntStr}' as integer.");
                return Severity.Error;
            }
            switch (typeInt)
            {
                case SEVERITY_INT_SPS_INFO:
                    return Severity.Info;
                case SEVERITY_INT_SPS_WARNING:
                    return Severity.Warning;
                case SEVERITY_INT_SPS_ERROR:
                    return Severity.Error;
                case SEVERITY_INT_SPS_ALERT:
                    return Severity.Alert;
                default:
                    Logger.Default().Error($"[{nameof(ImportExportDefinitions)}.{nameof(SeverityFromIntSpsFormat)}] Unknown error entry type value '{typeInt}'");
                    return Severity.Error;
            }
        }

        public static string ToString(ErrorEntryState state)
        {
            return state switch
            {
                ErrorEntryState.Unknown => STATE_UNKNOWN,
                ErrorEntryState.Present => STATE_PRESENT,
                ErrorEntryState.Solved => STATE_SOLVED,
                ErrorEntryState.Acknowledged => STATE_ACKNOWLEDGED,
                ErrorEntryState.Deleted => STATE_DELETED,
                _ => throw new ArgumentOutOfRangeException(nameof(state), state, $"Mapping for value '{state}' not implemented!"),
            };
        }

        /// <summary>
        /// Checked in the order Present, Solved, Acknowledged, Deleted. The text 'Unknown' itself
        /// has no match here, so it is logged before Unknown is returned.
        /// </summary>
        public static ErrorEntryState StateFromString(string stateString)
        {
            var state = stateString?.Trim() ?? string.Empty;
            if (StringUtils.EqualsAnyIgnoreCase(state, STATE_PRESENT, STATE_PRESENT_LEGACY_1, STATE_PRESENT_LEGACY_2))
            {
                return ErrorEntryState.Present;
            }
            if (StringUtils.EqualsAnyIgnoreCase(state, STATE_SOLVED, STATE_SOLVED_LEGACY_1, STATE_SOLVED_LEGACY_2))
            {
                return ErrorEntryState.Solved;
            }
            if (StringUtils.EqualsAnyIgnoreCase(state, STATE_ACKNOWLEDGED, STATE_ACKNOWLEDGED_LEGACY_1, STATE_ACKNOWLEDGED_LEGACY_2, STATE_ACKNOWLEDGED_LEGACY_3))
            {
                return ErrorEntryState.Acknowledged;
            }
            if (StringUtils.EqualsAnyIgnoreCase(state, STATE_DELETED))
            {
                return ErrorEntryState.Deleted;
            }
            Logger.Default().Error($"[{nameof(ImportExportDefinitions)}.{nameof(StateFromString)}] Unknown error entry state value '{stateString}'");
            return ErrorEntryState.Unknown;
        }

        /// <summary>
        /// Reads a transition such as 'inactive -&gt; active': the text is uppercased, split on
        /// '-&gt;' with its parts trimmed, and only the second part decides the state, so this
        /// example gives Present. Text without exactly one arrow, including null or empty, returns
        /// Unknown without logging.
        /// </summary>
        public static ErrorEntryState StateFromSpsChangeString(string stateString)
        {
            var states = (stateString?.Trim().ToUpperInvariant() ?? string.Empty).Split("->", StringSplitOptions.TrimEntries);
            if(states.Length != 2)
            {
                return ErrorEntryState.Unknown;
            }
            // The case labels compare ordinally, which works because the input was uppercased and
            // the constants are uppercase.
            switch (states[1])
            {
                case STATE_PRESENT_SPS:
                    return ErrorEntryState.Present;
                case STATE_ACKNOWLEDGED_SPS:
                    return ErrorEntryState.Acknowledged;
                case STATE_SOLVED_SPS:
                    return ErrorEntryState.Solved;
                default:
                    Logger.Default().Error($"[{nameof(ImportExportDefinitions)}.{nameof(StateFromSpsChangeString)}] Unknown error entry state value '{stateString}'");
                    return ErrorEntryState.Unknown;
            }
        }

        /// <summary>
        /// An unmapped value is logged and written as 'Unknown' instead of throwing, so writing
        /// such an entry continues.
        /// </summary>
        public static string ToString(ErrorGroup group)
        {
            return group switch
            {
                ErrorGroup.Unknown => GROUP_UNKNOWN,
                ErrorGroup.Boiler => GROUP_BOILER,
                ErrorGroup.Delivery => GROUP_DELIVERY,
                ErrorGroup.Environment => GROUP_ENVIRONMENT,
                ErrorGroup.Hydraulics => GROUP_HYDRAULICS,
                ErrorGroup.Modules => GROUP_MODULES,
                ErrorGroup.Connect => GROUP_CONNECT,
                ErrorGroup.Update => GROUP_UPDATE,
                ErrorGroup.Facility => GROUP_FACILITY,
                ErrorGroup.MaterialFeed => GROUP_MATERIAL_FEED,
                _ => GetValueLogError(GROUP_UNKNOWN, $"Mapping for group value '{group}' not implemented!")
            };
        }

        public static ErrorGroup GroupFromString(string groupString)
        {
            var group = groupString?.Trim() ?? string.Empty;
            // Unlike the state parser, this accepts the literal 'Unknown' and returns Unknown
            // without logging.
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_UNKNOWN))
            {
                return ErrorGroup.Unknown;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_BOILER, GROUP_BOILER_LEGACY_1))
            {
                return ErrorGroup.Boiler;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_DELIVERY, GROUP_DELIVERY_LEGACY_1))
            {
                return ErrorGroup.Delivery;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_ENVIRONMENT, GROUP_ENVIRONMENT_LEGACY_1, GROUP_ENVIRONMENT_LEGACY_2))
            {
                return ErrorGroup.Environment;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_HYDRAULICS))
            {
                return ErrorGroup.Hydraulics;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_MODULES))
            {
                return ErrorGroup.Modules;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_CONNECT))
            {
                return ErrorGroup.Connect;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_UPDATE))
            {
                return ErrorGroup.Update;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_FACILITY))
            {
                return ErrorGroup.Facility;
            }
            if (StringUtils.EqualsAnyIgnoreCase(group, GROUP_MATERIAL_FEED))
            {
                return ErrorGroup.MaterialFeed;
            }
            Logger.Default().Error($"[{nameof(ImportExportDefinitions)}.{nameof(GroupFromString)}] Unknown error entry scope value '{groupString}'");
            return ErrorGroup.Unknown;
        }

        /// <summary>
        /// Logs under the calling member's name, which CallerMemberName fills in automatically. It
        /// returns the given value so it can serve as an arm of a switch expression.
        /// </summary>
        private static string GetValueLogError(string value, string error, [CallerMemberName] string caller = null)
        {
            Logger.Default().Error($"[{caller}] {error}");
            return value;
        }

    }
}
