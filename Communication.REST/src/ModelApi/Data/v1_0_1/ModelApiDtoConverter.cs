using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Common.Data;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.REST.Data;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Data.Shared.Dto;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.State;
using Communication.REST.Utils;
using Communication.REST.Utils.Json;
using NJsonSchema.Validation.FormatValidators;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Version = System.Version;

namespace Communication.REST.ModelApi.Data.v1_0_1;

/// <summary>
///     Concrete implementation of the model API data converter for version 1.0.1.
/// </summary>
internal class ModelApiDtoConverter : AbstractTemplateParser, IModelApiDtoConverter, IProtocolValueIdExchange
{
    #region Constants

    private const int VERSION_MAJOR = 1;
    private const int VERSION_MINOR = 0;
    private const int VERSION_BUILD = 1;

    private const string VERSION_STR = "1_0_1";

    private const string UI_TEMPLATE_SCHEMA_RESOURCE = "Communication.REST.Resources.Schema.ui-templates-v1_0_1.schema.json";

    /// <summary>
    ///     Compare other value: "componentName".
    /// </summary>
    private const string COMPONENT_CAPTION_VALUE_NAME = "componentName";

    /// <summary>
    ///     Compare other value: "facilityID".
    /// </summary>
    private const string FACILITY_ID_VALUE_NAME = "facilityID";

    #endregion Constants

    #region Properties

    /// <summary>
    ///     A bidirectional mapping that links dynamic value IDs to their human-readable protocol value names.
    ///     <para />
    ///     Example: <c>4_4908</c> ⟷ <c>Value_22</c> (adjusted example)
    /// </summary>
    public BidirectionalMap<string, string> ProtocolValueIdToNameMapping { get; private set; } = new();

    #endregion Properties

    #region Constructors & Destructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="ModelApiDtoConverter" /> class detailing the concrete
    ///     version of this converter implementation.
    /// </summary>
    /// <param name="context">The active application state context.</param>
    public ModelApiDtoConverter(Context context) : base(context, new Version(VERSION_MAJOR, VERSION_MINOR, VERSION_BUILD), UI_TEMPLATE_SCHEMA_RESOURCE, new IFormatValidator[]{}) { }

    #endregion Constructors & Destructors

    /// <inheritdoc cref="IModelApiDtoConverter.FromJson" />
    public IBaseModel FromJson(JObject json)
    {
        if (json == null)
        {
            throw new ArgumentNullException(nameof(json));
        }

        return Generated.Pdb.BaseModel.FromJson(json);
    }

    /// <inheritdoc cref="IModelApiDtoConverter.GetCommandCode" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetCommandCode(ModelApiCommand command)
    {
        // A plain cast: any integer gives an enum value, even one that has no name.
        return (int)command;
    }

    /// <inheritdoc cref="IModelApiDtoConverter.GetCommand" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ModelApiCommand GetCommand(int commandCode)
    {
        // No validation is done; unknown codes stay as numeric enum values.
        return (ModelApiCommand)commandCode;
    }

    /// <inheritdoc cref="IModelApiDtoConverter.GetEvent" />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ModelApiEvent GetEvent(int eventCode, DateTime eventTimestamp, IReadOnlyList<IBaseModel> payload)
    {
        // Same unchecked cast for the event code.
        return new ModelApiEvent((ModelApiEventCode)eventCode, eventTimestamp, payload);
    }

    /// <inheritdoc cref="IModelApiDtoConverter.ToFilePayload" />
    public IBaseModel ToFilePayload(byte[] fileBytes, string fileName)
    {
        Generated.Pdb.File payload = EncodeFileContentBytes(fileBytes, Generated.Pdb.FileContentFormat.Base64);
        // A null file name is sent as an empty string.
        payload.FileInfo.FileName = fileName ?? string.Empty;
        return payload;
    }

    /// <inheritdoc cref="IModelApiDtoConverter.GetBoilerType" />
    public BoilerType GetBoilerType(int productCode)
    {
        // Always Undefined, whatever product code is passed.
        return BoilerType.Undefined;
    }

    #region Language file

    /// <inheritdoc cref="IModelApiDtoConverter.ToLanguageFileRequestPayload" />
    public IBaseModel ToLanguageFileRequestPayload(Language language)
    {
        var convertedLanguageCode = ConvertToDto(language);
        // Every request gets a fresh GUID as its model ID.
        var payload = new Generated.Pdb.Language {Id = GetNewModelId(), LanguageCode = convertedLanguageCode};
        return payload;
    }

    /// <summary>
    ///     Converts the API-specific data structure into a dictionary mapping of <see cref="TextId" /> and their
    ///     corresponding language string.
    /// </summary>
    /// <param name="baseModel">The JSON data received from the API.</param>
    /// <returns>The language file.</returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ModelApiDataException"></exception>
    public IReadOnlyDictionary<TextId, string> ToLanguageFile(IBaseModel baseModel)
    {
        // The file payload must be Base64, and its bytes are read as UTF-8 before the JSON is
        // parsed.
        string json = DecodeFileContent(baseModel.EnsureTypeAndNotNull<Generated.Pdb.File>());
        return ToLanguageFile(json);
    }

    /// <summary>
    ///     Parses the JSON content of a valid language file into a dictionary mapping of <see cref="TextId" /> and their
    ///     corresponding language string.
    /// </summary>
    /// <param name="languageFileJson">The full language file, including the version header.</param>
    /// <returns>The language file without the version header.</returns>
    public override IReadOnlyDictionary<TextId, string> ToLanguageFile(string languageFileJson)
    {
        // Only the "values" object is read. Any version header next to it is ignored.
        var jsonObject = JObject.Parse(languageFileJson).Value<JObject>("values");
        if (jsonObject == null)
        {
            throw new ModelApiDataException("Failed to find JObject 'values' in the language file.");
        }

        // Using JProperty is necessary, because otherwise the format strings will be converted into artificial strings (which will contain unwanted characters).
        var jsonList = jsonObject.Children<JProperty>().ToList();

        var dictionary = new Dictionary<TextId, string>(jsonObject.Count);
        for (int jsonIndex = 0; jsonIndex < jsonList.Count; jsonIndex++)
        {
            var property = jsonList[jsonIndex];
            if (property == null)
            {
                continue;
            }

            // Create key.
            var id = new TextId(property.Name);

            // Create value.
            var text = property.Value.ToString();

            // Value mapping.
            if (text.Contains("{}", StringComparison.Ordinal))
            {
                // Example: "Heating circuit {}" becomes "Heating circuit {componentIndex}", which
                // matches the placeholder that ParseComponentsInternal fills with the component
                // index.
                text = text.Replace("{}", "{componentIndex}", StringComparison.Ordinal);
            }

            // Don't expect the dictionary to throw an exception, therefore updated the dictionary manually.
            bool valueAdded = dictionary.TryAdd(id, text);
            // On a duplicate key the first text wins, and the later ones are only logged.
            if (!valueAdded)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ToLanguageFile)}] Duplicate key found. Key={property.Name}");
            }
        }

        return dictionary;
    }

    #endregion Language file

    #region User requests

    /// <inheritdoc cref="IModelApiDtoConverter.ToChangeUserRequestPayload" />
    /// <exception cref="NotSupportedException"></exception>
    public IBaseModel ToChangeUserRequestPayload(LoginCredentials credentials)
    {
        // A null credentials object reaches the default branch and throws NotSupportedException,
        // not ArgumentNullException.
        switch (credentials?.Type)
        {
            case LoginCredentials.CredentialsType.License:
                return BuildLicenseFilePayload(credentials);

            case LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn:
                return BuildChangeUserRolePayload(credentials);

            default:
                throw new NotSupportedException($"Credentials of type '{credentials?.Type}' are not supported by this version.");
        }
    }

    /// <inheritdoc cref="IModelApiDtoConverter.ToUser" />
    public User ToUser(IBaseModel baseModel)
    {
        return ConvertToBo(baseModel.EnsureTypeAndNotNull<Generated.Pdb.LicenseFileData>());
    }

    /// <inheritdoc cref="IModelApiDtoConverter.GetLoginStatus" />
    public LoginFailureReason GetLoginStatus(IBaseModel baseModel)
    {
        var licenseFileData = baseModel.EnsureTypeAndNotNull<Generated.Pdb.LicenseFileData>();

        // Any reason that is not listed throws a ModelApiDataException instead of being mapped to
        // a generic failure.
        return licenseFileData.InvalidReason switch
        {
            Generated.Pdb.LicenseInvalidReason.None => licenseFileData.IsValid ? LoginFailureReason.None : LoginFailureReason.InternalError,
            Generated.Pdb.LicenseInvalidReason.InvalidLicenseContent => LoginFailureReason.InvalidLicenseContent,
            Generated.Pdb.LicenseInvalidReason.NotValidYet => LoginFailureReason.NotValidYet,
            Generated.Pdb.LicenseInvalidReason.Expired => LoginFailureReason.Expired,
            Generated.Pdb.LicenseInvalidReason.InvalidCertificate => LoginFailureReason.InvalidCertificate,
            Generated.Pdb.LicenseInvalidReason.NoRootCA => LoginFailureReason.NoRootCA,
            Generated.Pdb.LicenseInvalidReason.InvalidSignature => LoginFailureReason.InvalidSignature,
            Generated.Pdb.LicenseInvalidReason.Usb => LoginFailureReason.Usb,
            Generated.Pdb.LicenseInvalidReason.InternalError => LoginFailureReason.Usb,
            Generated.Pdb.LicenseInvalidReason.Empty => LoginFailureReason.InternalError,
            _ => throw new ModelApiDataException($"Mapping for '{licenseFileData.InvalidReason}' is not implemented!"),
        };
    }

    #endregion User requests

    #region Value updates

    /// <inheritdoc cref="IModelApiDtoConverter.ToBaseModel" />
    public IEnumerable<IBaseModel> ToBaseModel(IValue value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        if (value is TimeScheduleValue timeScheduleValue)
        {
            var timeSchedule = new Generated.Pdb.TimeSchedule
            {
                Id = GetNewModelId(),
                TimeFrames = new List<Generated.Pdb.TimeFrame>(timeScheduleValue.Value.Count),
            };

            foreach (TimeFrame timeFrame in timeScheduleValue.Value.Cast<TimeFrame>())
            {
                var dtoTimeFrame = ConvertToDto(timeFrame);
                timeSchedule.TimeFrames.Add(dtoTimeFrame);
            }

            yield return new Generated.Pdb.UiTimeScheduleValue
            {
                Editable = timeScheduleValue.IsEditable,
                Id = timeScheduleValue.Id,
                Type = "TimeScheduleValue",
                Value = timeSchedule,
            };
        }
        else
        {
            throw new NotSupportedException("Method not implemented for value of type '" + value.GetType().Name + "'");
        }
    }

    /// <inheritdoc cref="IModelApiDtoConverter.ToValueProperties" />
    public IEnumerable<PropertyValue> ToValueProperties(IValue value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // Values are sent back under their dynamic ID, so only values of the current template can
        // be written. After a new template is parsed, values with IDs from the old one fail here.
        if (!ProtocolValueIdToNameMapping.Reverse.TryGet(value.Id, out string dynamicValueId))
        {
            Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ToValueProperties)}] Could not find dynamic ID for '{value.Id}'");
            throw new ArgumentException("Could not find dynamic ID for '" + value.Id + "'");
        }

        // The order of these checks matters. TargetPositionManualFloatValue is tested before
        // DirectionalManualFloatValue, and both before ManualFloatValue, because the builders
        // below wrap one value type in the next.
        if (value is TargetPositionManualFloatValue targetPositionManualFloatValue)
        {
            return GetManualValueProperties(dynamicValueId,
                targetPositionManualFloatValue.Mode,
                targetPositionManualFloatValue.ManualValue,
                () => GetDirectionPropertyValue(dynamicValueId, targetPositionManualFloatValue.ManualDirection).Yield(),
                targetPositionManualFloatValue.ManualDirection == ManualValueDirectionMode.Unspecified);
        }

        if (value is DirectionalManualFloatValue directionalManualFloatValue)
        {
            return GetManualValueProperties(dynamicValueId,
                directionalManualFloatValue.Mode,
                directionalManualFloatValue.ManualValue,
                () => GetDirectionPropertyValue(dynamicValueId, directionalManualFloatValue.ManualDirection).Yield(),
                false);
        }

        if (value is ManualFloatValue manualFloatValue)
        {
            return GetManualValueProperties(dynamicValueId, manualFloatValue.Mode, manualFloatValue.ManualValue);
        }

        // LimitedFloatValue is tested before FloatValue, and ManualStringSelectionValue before
        // StringSelectionValue, so the more specific form is picked when one type derives from the
        // other.
        if (value is LimitedFloatValue limitedFloatValue)
        {
            return new PropertyValue(dynamicValueId, "Value", limitedFloatValue.Value).Yield();
        }

        if (value is FloatValue floatValue)
        {
            return new PropertyValue(dynamicValueId, "Value", floatValue.Value).Yield();
        }

        if (value is IntValue integerValue)
        {
            return new PropertyValue(dynamicValueId, "Value", integerValue.Value).Yield();
        }

        if (value is UnsignedIntValue unsignedIntegerValue)
        {
            return new PropertyValue(dynamicValueId, "Value", unsignedIntegerValue.Value).Yield();
        }

        if (value is BooleanValue booleanValue)
        {
            return new PropertyValue(dynamicValueId, "Value", booleanValue.Value).Yield();
        }

        if (value is DigitalValue digitalValue)
        {
            return GetManualValueProperties(dynamicValueId, digitalValue.Value.mode, digitalValue.Value.IsTurnedOn);
        }

        if (value is TextValue textValue)
        {
            return new PropertyValue(dynamicValueId, "Value", textValue.Value).Yield();
        }

        if (value is StringValue stringValue)
        {
            return new PropertyValue(dynamicValueId, "Value", stringValue.Value).Yield();
        }

        if (value is ManualStringSelectionValue manualStringSelection)
        {
            return GetManualValueProperties(dynamicValueId, manualStringSelection.Mode, manualStringSelection.ManualValue);
        }

        if (value is StringSelectionValue stringSelection)
        {
            return new PropertyValue(dynamicValueId, "Value", stringSelection.Value).Yield();
        }

        if (value is DateTimeValue dateTimeValue)
        {
            // Sent as a round-trip ISO 8601 string in UTC, for example
            // "2020-01-01T10:00:00.0000000Z".
            return new PropertyValue(dynamicValueId, "Value", dateTimeValue.Value.ToUniversalTime().ToString("O")).Yield();
        }

        throw new NotSupportedException("Method not implemented for value of type '" + value.GetType().Name + "'");
    }

    /// <summary>
    ///     Gets the <see cref="PropertyValue" /> instances for the provided type of value.
    /// </summary>
    /// <param name="valueId">The dynamic ID of the value.</param>
    /// <param name="mode">The current operation mode.</param>
    /// <param name="manualValue">The manual value.</param>
    private static IEnumerable<PropertyValue> GetManualValueProperties(string valueId, ValueMode mode, object manualValue)
    {
        switch (mode)
        {
            case ValueMode.FirmwareControl:
                // The codes 0 and 1 match the OperationMode codes read back in
                // BuildManualBoolValue, BuildManualNumberValue and BuildManualStringListValue.
                yield return new PropertyValue(valueId, "OperationMode", 0);

                break;

            // The manual value is sent only in manual override. Under firmware control only the
            // mode switch is written.
            case ValueMode.ManualOverride:
                yield return new PropertyValue(valueId, "OperationMode", 1);
                yield return new PropertyValue(valueId, "ManualValue", manualValue);

                break;

            default:
                throw new InvalidOperationException("Value mode not implemented!");
        }
    }

    /// <summary>
    ///     Gets the <see cref="PropertyValue" /> instances for the provided type of value.
    /// </summary>
    /// <param name="valueId">The dynamic ID of the value.</param>
    /// <param name="mode">The current operation mode.</param>
    /// <param name="manualValue">The manual value.</param>
    /// <param name="additionalManualProperties">The manual value-specific properties.</param>
    private static IEnumerable<PropertyValue> GetManualValueProperties(string valueId, ValueMode mode, object manualValue, Func<IEnumerable<PropertyValue>> additionalManualProperties, bool includeManualValue = true)
    {
        // Extra properties such as the direction are emitted before OperationMode, and only in
        // manual override.
        if (mode == ValueMode.ManualOverride)
        {
            foreach (var manualValueProperty in additionalManualProperties())
            {
                yield return manualValueProperty;
            }
        }

        foreach (var propertyValue in GetManualValueProperties(valueId, mode, manualValue))
        {
            // When includeManualValue is false, only the ManualValue entry is filtered out;
            // OperationMode is always kept.
            if (includeManualValue || propertyValue.PropertyName != "ManualValue")
            {
                yield return propertyValue;
            }
        }
    }

    /// <summary>
    ///     Gets the <see cref="PropertyValue" /> instance for the (target) direction.
    /// </summary>
    /// <param name="valueId">The dynamic ID of the value.</param>
    private static PropertyValue GetDirectionPropertyValue(string valueId, ManualValueDirectionMode manualDirection)
    {
        // These codes are the inverse of the mapping in BuildDirectionalManualNumberValue, so a
        // value read and written back keeps its direction.
        int manualDirectionDto = manualDirection switch
        {
            ManualValueDirectionMode.Increment => 0,
            ManualValueDirectionMode.Decrement => 1,
            ManualValueDirectionMode.Nearest   => 2,
            ManualValueDirectionMode.Unspecified => 3,
            _ => throw new ArgumentOutOfRangeException(nameof(manualDirection), manualDirection, $"{nameof(ManualValueDirectionMode)} {manualDirection} not implemented!"),
        };

        return new PropertyValue(valueId, "ManualDirection", manualDirectionDto);
    }

    /// <inheritdoc cref="ITemplateParser.ParseValueUpdates" />
    public IEnumerable<IValue> ParseValueUpdates(IEnumerable<ModelChangesMessage.ModelChange> modelChanges)
    {
        // A null sequence yields nothing instead of throwing.
        if (modelChanges == null)
        {
            yield break;
        }

        // Cache mapping in local reference before looping to increase performance.
        var valueIdMapping = ProtocolValueIdToNameMapping;
        foreach (var change in modelChanges)
        {
            // This cast is outside the try. A change that is not of the expected model type ends
            // the enumeration with an exception instead of being skipped.
            var changedValueJson = change.Model.EnsureTypeAndNotNull<Generated.Pdb.SimpleBaseModelJsonDto>().Json;
            IValue parsedValue;
            try
            {
                var parsedUiValue = changedValueJson.ToObject<Generated.UiStructure.ValueItem>();
                if (parsedUiValue == null)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseValueUpdates)}] DTO was null. JSON:\n{changedValueJson.ToString(Formatting.Indented)}");
                    continue;
                }

                // Live updates go through the same builders as the initial values. A value whose
                // dynamic ID is not in the mapping is logged by the catch below and skipped.
                parsedValue = ParseUiValueItem(parsedUiValue, change.Timestamp, valueIdMapping);
            }
            catch (Exception exception)
            {
                parsedValue = null;
                Logger.Error("[ModelApiDtoConverter.ParseValueUpdates] Failed to parse value update.", exception);
            }

            if (parsedValue != null)
            {
                // Updates that are ignored, null or failed are left out, so the result can hold
                // fewer items than modelChanges.
                yield return parsedValue;
            }
        }
    }

    /// <inheritdoc />
    public List<string> GetDynamicValueIds(IEnumerable<string> valueNames)
    {
        var dynamicValueIds = new List<string>();
        var reverseMapping = ProtocolValueIdToNameMapping.Reverse;
        foreach (string valueName in valueNames)
        {
            // Names without a mapping are logged and skipped, so the result may be shorter than
            // the input and its positions may not line up with it.
            if (reverseMapping.TryGet(valueName, out string dynamicValueId))
            {
                dynamicValueIds.Add(dynamicValueId);
            }
            else
            {
                Logger.Error($"[{nameof(IModelApiDtoConverter)}.{nameof(GetDynamicValueIds)}] Failed to find dynamic value ID for: {valueName}");
            }
        }

        return dynamicValueIds;
    }

    #endregion Value updates

    #region Error logs

    /// <inheritdoc cref="IModelApiDtoConverter.ParseErrorLogs" />
    public override List<ErrorLogEntry> ParseErrorLogs(JObject errorLogsJson)
    {
        IBaseModel baseModel = FromJson(errorLogsJson);
        var errorLogs = ToErrorLogs(baseModel, out _);
        // ToErrorLogs always returns a List, so the cast normally avoids a copy. ToList is only a
        // fallback.
        return errorLogs as List<ErrorLogEntry> ?? errorLogs.ToList();
    }

    /// <inheritdoc cref="IModelApiDtoConverter.ToGetErrorLogsPayload" />
    public IBaseModel ToGetErrorLogsPayload(int start, int end)
    {
        // Convert.ToUInt32 throws an OverflowException for negative bounds, so start and end must
        // be zero or greater.
        return new Generated.Pdb.ArrayRange
        {
            Id = GetNewModelId(),
            Begin = Convert.ToUInt32(start),
            End = Convert.ToUInt32(end),
        };
    }

    /// <inheritdoc cref="IModelApiDtoConverter.ToErrorLogs" />
    public IReadOnlyCollection<ErrorLogEntry> ToErrorLogs(IBaseModel errorLogsPayload, out int historySize)
    {
        var errorHistoryDto = errorLogsPayload.EnsureTypeAndNotNull<Generated.Pdb.ErrorHistory>();
        // The total size is set before the early return, so the caller learns the full history
        // size even when this page is empty. Convert.ToInt32 throws if the size exceeds
        // int.MaxValue.
        historySize = Convert.ToInt32(errorHistoryDto.ErrorHistorySize);

        if ((errorHistoryDto.ErrorHistoryEntries == null) || (errorHistoryDto.ErrorHistoryEntries.Count == 0))
        {
            return new List<ErrorLogEntry>(0);
        }

        var errorLogs = new List<ErrorLogEntry>(errorHistoryDto.ErrorHistoryEntries.Count);
        foreach (var errorHistory in errorHistoryDto.ErrorHistoryEntries)
        {
            var errorBo = ConvertToBo(errorHistory.Error);
            // Error log timestamps are read as UTC seconds. BuildErrorLogEntry below converts its
            // timestamp to local time.
            var timestamp = DateTimeEx.DateTimeFromUtcSeconds(errorHistory.TimeStamp);
            var eventFlags = ConvertToBo(errorHistory.ErrorEvent);
            // A missing error gives a null description input. How that is handled is left to
            // TextIdTokenizer.Parse.
            var descriptionTextId = TextIdTokenizer.Parse(errorHistory.Error?.ErrorDescription);

            errorLogs.Add(new ErrorLogEntry(errorBo, timestamp, eventFlags, descriptionTextId));
        }

        return errorLogs;
    }

    /// <inheritdoc cref="IModelApiDtoConverter.ToAcknowledgeErrorPayload" />
    public IBaseModel ToAcknowledgeErrorPayload(ErrorEntryKey errorKey)
    {
        // A request always holds exactly one key, wrapped in a list.
        var errorKeyDto = new Generated.Pdb.ErrorKey
        {
            Id = GetNewModelId(),
            ErrorId = errorKey.Id,
            ErrorOrigin = errorKey.Path,
            ErrorGroup = (Generated.Pdb.ErrorGroup) errorKey.Group,
        };

        return new Generated.Pdb.ErrorKeyList
        {
            Id = GetNewModelId(),
            ErrorKeys = new List<Generated.Pdb.ErrorKey>(1) {errorKeyDto},
        };
    }

    #endregion Error logs

    #region Configuration

    /// <inheritdoc />
    public ISystemConfiguration ToSystemConfiguration(IBaseModel configPayload)
    {
        var fileDto = configPayload.EnsureTypeAndNotNull<Generated.Pdb.File>();

        // The file name is passed through as received. The bytes must be Base64 or
        // NotSupportedException is thrown.
        return new IbnZipConfiguration(DecodeFileContentBytes(fileDto)) {OriginalFileName = fileDto?.FileInfo?.FileName};
    }

    #endregion Configuration

    #region Trend export

    /// <inheritdoc cref="IModelApiDtoConverter.ParseExportMetaData" />
    public override FileExportMetaData ParseExportMetaData(JObject metaDataJson)
    {
        var baseModel = FromJson(metaDataJson);
        // Any other model type is rejected. This also covers a payload that is not export metadata
        // at all.
        if (baseModel is not Generated.Pdb.FileExportMetaData dto)
        {
            throw new ArgumentException($"Cannot convert object of type '{baseModel.GetType()}'!");
        }

        var fileExportMetaData = new FileExportMetaData
        {
            ExportTimestamp = ConvertDateTimeString(dto.ExportTimeStamp) ?? DateTime.UnixEpoch,
            JobNumber = dto.JobNumber,
            Customer = ConvertToBo(dto.CustomerData),
            FacilityId = dto.FacilityId,
            BelsaviaId = dto.BelsaviaId,
        };

        // Only live data logs carry the trend fields. Plain export metadata is returned as it is.
        if (baseModel is not Generated.Pdb.LiveDataLogMetaData liveDataMetaData)
        {
            return fileExportMetaData;
        }

        return new TrendFileExportMetaData(fileExportMetaData)
        {
            StartTimestamp = ConvertDateTimeString(liveDataMetaData.StartTimeStamp) ?? DateTime.UnixEpoch,
            StopTimestamp = ConvertDateTimeString(liveDataMetaData.StopTimeStamp),
            IsBackup = liveDataMetaData.Backup,

            // Has configuration changed?
            HasConfigurationChanged = liveDataMetaData.BackupReason?.ConfigChanged != null,

            // Has critical error occurred?
            ErrorLogEntry = BuildErrorLogEntry(liveDataMetaData.BackupReason?.CriticalErrorOccurred),
        };
    }

    private ErrorLogEntry BuildErrorLogEntry(Generated.Pdb.Error errorDto)
    {
        if (errorDto == null)
        {
            return null;
        }

        var errorBo = ConvertToBo(errorDto);

        // Flags.
        var flags = ErrorLogEventFlags.Occurred;
        if (errorBo.IsAcknowledged)
        {
            flags |= ErrorLogEventFlags.Acknowledged;
        }

        if (errorBo.IsSolved)
        {
            flags |= ErrorLogEventFlags.Gone;
        }

        // Description text ID.
        var descriptionTextId = TextIdTokenizer.Parse(errorDto.ErrorDescription);
        // Converted to local time for display. Error history entries in ToErrorLogs keep the
        // converted UTC value as it is.
        return new ErrorLogEntry(errorBo, errorBo.TimeStamp.ToLocalTime(), flags, descriptionTextId);
    }

    private static CustomerInformation ConvertToBo(Generated.Pdb.CustomerData customerData)
    {
        if (customerData == null)
        {
            return null;
        }

        var customerInformation = new CustomerInformation();

        // Customer ID must never change!
        if (long.TryParse(customerData.CustomerId ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out long customerNumber))
        {
            customerInformation.CustomerNumber = customerNumber;
        }

        return customerInformation;
    }

    private static DateTime? ConvertDateTimeString(string dateTimeString)
    {
        if (string.IsNullOrWhiteSpace(dateTimeString))
        {
            return null;
        }

        // Parsed with the invariant culture, so the result does not depend on the machine locale.
        // Any text that is not a date gives null.
        if (DateTime.TryParse(dateTimeString, CultureInfo.InvariantCulture, out var dateTime))
        {
            return dateTime;
        }

        return null;
    }

    #endregion Trend export

    #region Local JWT token

    /// <inheritdoc cref="IModelApiDtoConverter.UpdateCustomerProperties" />
    public void UpdateCustomerProperties(ValueReferencesCache valueReferences, UiStructure uiStructure) { }

    #endregion Local JWT token

    #region UI structure

    /// <inheritdoc cref="ITemplateParser.ParseUiStructureJson" />
    public override UiStructure ParseUiStructureJson(JObject uiStructure, DateTime valuesTimestamp, IReadOnlyDictionary<TextId, string> languageFile)
    {
        if (uiStructure == null)
        {
            throw new ArgumentException("Provided UI template was null or empty!");
        }

        Generated.UiStructure.Twin_Visu twin;
        try
        {
            twin = uiStructure.ToObject<Generated.UiStructure.Twin_Visu>();
            if (twin == null)
            {
                throw new TemplateParserException("Failed to deserialize UI template to 'Twin'. Result was null.");
            }
        }
        catch (TemplateParserException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new TemplateParserException("Failed to deserialize UI template to 'Twin'.", e);
        }

        // Pre-size the mapping using the expected amount of values.
        int expectedValueCount = twin.FacilityValues?.Values?.Count ?? twin.FacilityHardwareValues?.Values?.Count ?? 0;
        // Sized from FacilityValues, or from the hardware values when the facility count is
        // missing. The map still grows past this size when both parts exist; TrimExcess at the end
        // releases the surplus.
        var idToNameMapping = new BidirectionalMap<string, string>(expectedValueCount);

        // Facility.
        var components = ParseComponents(twin.FacilityConfiguration, languageFile, idToNameMapping, out var systemComponent, out var systemComponentValueDescriptors, out string componentsSummary);
        // Must run after ParseComponents. BuildValueDescriptors fills idToNameMapping, and
        // GrabCommonValueProperties fails with a TemplateParserException for every value whose
        // dynamic ID is not mapped yet.
        var initialValues = ParseInitialValues(twin.FacilityValues, valuesTimestamp, idToNameMapping, out string valuesSummary);
        // A template without a System component, or without a readable facility ID value, is
        // rejected as a whole. Hardware parsing is never reached in that case.
        if (!TryProcessSystemComponent(systemComponent, systemComponentValueDescriptors, initialValues, out string facilityId))
        {
            const string message = "[ModelApiDtoConverter.ParseUiStructureJson] Failed to process the system component.";
            Logger.Fatal(message);
            throw new TemplateParserException(message);
        }

        // Hardware (optional).
        IReadOnlyList<Component> hardwareComponents = null;
        IReadOnlyDictionary<string, IValue> hardwareValues = null;
        string hardwareValuesSummary = null;
        string hardwareComponentsSummary = null;
        // Hardware is parsed only when both its configuration and its values are present. If only
        // one of them is present, both are ignored.
        if (twin.FacilityHardwareConfiguration != null && twin.FacilityHardwareValues != null)
        {
            // Same order as for the facility: the hardware descriptors must be mapped before the
            // hardware values are parsed. Both share one mapping, so a dynamic ID used in both
            // parts is a duplicate.
            hardwareComponents = ParseHardwareComponents(twin.FacilityHardwareConfiguration, languageFile, idToNameMapping, out hardwareComponentsSummary);
            hardwareValues = ParseInitialValues(twin.FacilityHardwareValues, valuesTimestamp, idToNameMapping, out hardwareValuesSummary);
        }

        hardwareComponents ??= Array.Empty<Component>();
        hardwareValues ??= new Dictionary<string, IValue>(0);

        // Captions can only be resolved once the initial values exist, because a component name
        // may come from a live TextValue and not from the template default.
        UpdateComponentCaptions(components, initialValues, languageFile);
        UpdateComponentCaptions(hardwareComponents, hardwareValues, languageFile);

        // This check runs after the captions were updated, but it throws before the mapping is
        // published, so an empty template never replaces a working mapping.
        if (components == null || components.Count == 0)
        {
            const string message = "Parsing the UI templated failed! Result was null or empty.";
            Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] {message}");
            throw new TemplateParserException(message);
        }

        // Hash of the configuration parts.
        var hashUtil = new HashUtil();
        // Only the two configuration sections are hashed, not the values. A value change then
        // keeps the same hash, but any change to components or menus changes it. A missing
        // hardware section is passed to Digest as null.
        hashUtil.Digest(uiStructure["FacilityConfiguration"]);
        hashUtil.Digest(uiStructure["FacilityHardwareConfiguration"]);
        string configurationHash = hashUtil.GetHash();

        var summaryBuilder = new StringBuilder();
        summaryBuilder.AppendLine();
        summaryBuilder.AppendLine("---------------------------------------------------------");
        summaryBuilder.AppendLine("Configuration Hash: " + configurationHash);
        summaryBuilder.AppendLine("FacilityValues:").Append(valuesSummary);
        summaryBuilder.AppendLine("FacilityConfiguration:").Append(componentsSummary);
        summaryBuilder.AppendLine("FacilityHardwareValues:").Append(hardwareValuesSummary);
        summaryBuilder.AppendLine("FacilityHardwareConfiguration:").Append(hardwareComponentsSummary);
        summaryBuilder.AppendLine("---------------------------------------------------------");
        Logger.Debug($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] UI template parser summary:{summaryBuilder}");

        var allValues = new List<IValue>(initialValues.Count + hardwareValues.Count);
        allValues.AddRange(initialValues.Values);
        allValues.AddRange(hardwareValues.Values);

        var result = new UiStructure(facilityId, components, hardwareComponents, configurationHash, allValues, valuesTimestamp);

        idToNameMapping.TrimExcess();
        // The new mapping is published only after the whole template parsed. If any step above
        // throws, ProtocolValueIdToNameMapping keeps the mapping of the previous template, so
        // ToValueProperties and ParseValueUpdates go on resolving IDs against it.
        ProtocolValueIdToNameMapping = idToNameMapping;
        return result;
    }

    private IReadOnlyDictionary<string, IValue> ParseInitialValues(Generated.UiStructure.FacilityValues facilityValues, DateTime valueTimestamp, BidirectionalMap<string, string> idToNameMapping, out string summary)
    {
        var values = new Dictionary<string, IValue>();
        // Pre-sized for every entry, including ignored types, which add nothing.
        values.EnsureCapacity(facilityValues.Values.Count);
        int parsedValuesCounter = 0;
        int mandatoryValueViolationCounter = 0;
        int parserExceptionCounter = 0;
        int otherExceptionCounter = 0;
        int duplicateValueIdCounter = 0;

        foreach (var parsedValue in facilityValues.Values)
        {
            try
            {
                var value = ParseUiValueItem(parsedValue, valueTimestamp, idToNameMapping);
                if (value == null)
                {
                    continue;
                }

                parsedValuesCounter++;
                // On a duplicate ID the first value is kept, and the later one is only counted.
                if (!values.ContainsKey(value.Id))
                {
                    values.Add(value.Id, value);
                }
                else
                {
                    Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Found duplicate value ID: {value.Id}");
                    duplicateValueIdCounter++;
                }
            }
            catch (MandatoryValueException e)
            {
                mandatoryValueViolationCounter++;
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Mandatory value missing: {e.Message} \n" + $"JSON: {parsedValue.ToIndentedJson()}", e);
            }
            catch (TemplateParserException e)
            {
                parserExceptionCounter++;
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Failed to parse value: {e.Message} \nJSON: {parsedValue.ToIndentedJson()}", e);
            }
            catch (Exception e)
            {
                otherExceptionCounter++;
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] An exception occurred during parsing: {e.Message}\nJSON: {parsedValue.ToIndentedJson()}", e);
            }
        }

        summary = GetParseInitialValuesSummary(facilityValues.Values.Count,
                                               parsedValuesCounter,
                                               mandatoryValueViolationCounter,
                                               duplicateValueIdCounter,
                                               parserExceptionCounter,
                                               otherExceptionCounter);

        return values;
    }

    /// <summary>
    ///     Parses a UI value item.
    /// </summary>
    /// <param name="facilityValue">The parsed DTO of the value.</param>
    /// <param name="timestamp">The values timestamp.</param>
    /// <param name="idToNameMapping">The mapping of dynamic value IDs to the human-readable protocol value name.</param>
    /// <returns>The representative BO.</returns>
    /// <exception cref="TemplateParserException"></exception>
    private IValue ParseUiValueItem(Generated.UiStructure.ValueItem facilityValue, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        // Skip parsing if various value types.
        if (ModelApiDtoConverterDefs.IsIgnoredValueType(facilityValue.Type))
        {
            return null;
        }

        // Known but unsupported types return null and are skipped without an error. Only unknown
        // type names throw.
        return facilityValue.Type switch
        {
            "NumberValue"                             => BuildFloatValue(facilityValue, timestamp, idToNameMapping),
            "TextValue"                               => BuildTextValue(facilityValue, timestamp, idToNameMapping),
            "StringValue"                             => BuildStringValue(facilityValue, timestamp, idToNameMapping),
            "StringListValue"                         => BuildStringListValue(facilityValue, timestamp, idToNameMapping),
            "ManualStringListValue"                   => BuildManualStringListValue(facilityValue, timestamp, idToNameMapping),
            "BooleanValue"                            => BuildBoolValue(facilityValue, timestamp, idToNameMapping),
            "TimeScheduleValue"                       => BuildTimeScheduleValue(facilityValue, timestamp, idToNameMapping),
            "ManualBoolValue"                         => BuildManualBoolValue(facilityValue, timestamp, idToNameMapping),
            "ManualNumberParameter"                   => BuildManualNumberValue(facilityValue, timestamp, idToNameMapping),
            "TimestampValue"                          => BuildDateTimeValue(facilityValue, timestamp, idToNameMapping),
            "LimitedNumberValue"                      => BuildLimitedFloatValue(facilityValue, timestamp, idToNameMapping),
            "DirectionalManualNumberParameter"        => BuildDirectionalManualNumberValue(facilityValue, timestamp, idToNameMapping),
            "TargetPositionManualNumberParameter"     => BuildTargetPositionManualNumberValue(facilityValue, timestamp, idToNameMapping),
            "IntValue"                                => BuildIntValue(facilityValue, timestamp, idToNameMapping),
            "UIntValue"                               => BuildUnsignedIntValue(facilityValue, timestamp, idToNameMapping),
            "IpV4AddressValue"                        => null,
            "PointArrayValue"                         => null,
            "PointOfTimeValue"                        => null,
            "RelationValue"                           => null,
            "RelationArrayValue"                      => null,
            _                                         => throw new TemplateParserException("Facility value type '" + facilityValue.Type + "' not known/implemented!"),
        };
    }

    /// <summary>
    ///     Parses the facility configuration and extracts all components and the system component (if any).
    /// </summary>
    /// <param name="facilityConfiguration">The full UI structure configuration.</param>
    /// <param name="languageFile">The current language file for grabbing texts.</param>
    /// <param name="idToNameMapping">The mapping of dynamic value IDs to the human-readable protocol value ID.</param>
    /// <param name="systemComponent">The system component (if any).</param>
    /// <param name="systemComponentValueDescriptors">The value descriptors of the system component (if any).</param>
    /// <param name="summary">The parser summary.</param>
    /// <returns>All parsed components.</returns>
    private IReadOnlyList<Component> ParseComponents(Generated.UiStructure.FacilityConfiguration facilityConfiguration, IReadOnlyDictionary<TextId, string> languageFile, BidirectionalMap<string, string> idToNameMapping, out Generated.UiStructure.Component systemComponent, out IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, out string summary)
    {
        // Facility components are never forcable. The flag is reset here so a value left over from
        // an earlier call cannot leak into facility descriptors.
        _isParsingComponentWithForcableValues = false;
        return ParseComponentsInternal(facilityConfiguration, languageFile, idToNameMapping, out systemComponent, out systemComponentValueDescriptors, out summary);
    }

    /// <summary>
    ///     Parses the hardware facility configuration and extracts all components.
    /// </summary>
    /// <param name="hardwareFacilityConfiguration">The full UI structure configuration.</param>
    /// <param name="languageFile">The current language file for grabbing texts.</param>
    /// <param name="idToNameMapping">The mapping of dynamic value IDs to the human-readable protocol value ID.</param>
    /// <param name="summary">The parser summary.</param>
    /// <returns>All parsed components.</returns>
    private IReadOnlyList<Component> ParseHardwareComponents(Generated.UiStructure.FacilityConfiguration hardwareFacilityConfiguration, IReadOnlyDictionary<TextId, string> languageFile, BidirectionalMap<string, string> idToNameMapping, out string summary)
    {
        try
        {
            // The flag is read by the descriptor builders for manual values. It is set only for
            // the duration of the hardware parse, and the finally block clears it even when
            // parsing throws.
            _isParsingComponentWithForcableValues = true;
            return ParseComponentsInternal(hardwareFacilityConfiguration, languageFile, idToNameMapping, out _, out _, out summary);
        }
        finally
        {
            _isParsingComponentWithForcableValues = false;
        }
    }

    /// <summary>
    ///     Parses all components of the provided configuration, including their value descriptors and menus.
    /// </summary>
    /// <param name="facilityConfiguration">The full UI structure configuration.</param>
    /// <param name="languageFile">The current language file for grabbing texts.</param>
    /// <param name="idToNameMapping">The mapping of dynamic value IDs to the human-readable protocol value ID.</param>
    /// <param name="systemComponent">The system component (if any).</param>
    /// <param name="systemComponentValueDescriptors">The value descriptors of the system component (if any).</param>
    /// <param name="summary">The parser summary.</param>
    /// <returns>All parsed components.</returns>
    private IReadOnlyList<Component> ParseComponentsInternal(Generated.UiStructure.FacilityConfiguration facilityConfiguration, IReadOnlyDictionary<TextId, string> languageFile, BidirectionalMap<string, string> idToNameMapping, out Generated.UiStructure.Component systemComponent, out IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, out string summary)
    {
        int duplicateValueIdCounter = 0;
        int templateParserExceptionCounter = 0;
        int mandatoryValueExceptionCounter = 0;
        int otherExceptionCounter = 0;
        int valueMetadataCounter = 0;
        int parsedValueMetadataCounter = 0;
        systemComponent = null;
        systemComponentValueDescriptors = null;

        var components = new List<Component>(facilityConfiguration.Components.Count);
        foreach (var parsedComponent in facilityConfiguration.Components)
        {
            // The key must match the token the language file loader writes: "{}" in language texts
            // is rewritten to "{componentIndex}", and here it is replaced by the index of this
            // component.
            var placeholderValues = new Dictionary<string, string> {{"{componentIndex}", $"{parsedComponent.ComponentIndex}"}};
            var valueDescriptorsById = new Dictionary<string, IValueDescriptor>(parsedComponent.ValuesMetadata.Count);

            var valueDescriptors = BuildValueDescriptors(parsedComponent,
                                                         placeholderValues,
                                                         idToNameMapping,
                                                         out int componentMandatoryCounter,
                                                         out int componentParserCounter,
                                                         out int componentOtherCounter);
            mandatoryValueExceptionCounter += componentMandatoryCounter;
            templateParserExceptionCounter += componentParserCounter;
            valueMetadataCounter += parsedComponent.ValuesMetadata.Count;
            otherExceptionCounter += componentOtherCounter;

            foreach (var valueDescriptor in valueDescriptors)
            {
                if (valueDescriptor == null)
                {
                    continue;
                }

                parsedValueMetadataCounter++;
                // On a duplicate stable ID the first descriptor stays reachable from menus. The
                // second one is still in valueDescriptors and is passed to BuildComponent.
                if (!valueDescriptorsById.TryAdd(valueDescriptor.Id, valueDescriptor))
                {
                    duplicateValueIdCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseComponents)}] Failed to add value '{valueDescriptor.Id}' to dictionary. Duplicate ID detected.");
                }
            }

            var component = BuildComponent(parsedComponent, valueDescriptors, languageFile, ref mandatoryValueExceptionCounter);
            // Only the first System component is kept for the facility ID. Any further ones are
            // parsed as normal components.
            if (component.Type == ComponentType.System && systemComponent == null)
            {
                systemComponent = parsedComponent;
                systemComponentValueDescriptors = valueDescriptors;
            }

            // Menu structure.
            if (parsedComponent.ComponentMenu != null)
            {
                // Top-level submenus become the children of the component's value tree. Menus that
                // are not value lists are dropped together with their whole subtree.
                var submenus = GrabSubmenus(parsedComponent.ComponentMenu.AdditionalProperties, "Submenus", false);
                foreach (var submenu in submenus ?? Enumerable.Empty<Generated.UiStructure.Submenu>())
                {
                    var treeNode = BuildTreeNode(submenu, valueDescriptorsById, idToNameMapping, placeholderValues);
                    if (treeNode != null)
                    {
                        component.Values.AddChild(treeNode);
                    }
                }
            }

            // The trimming happens after the menus are added, because no more children follow.
            component.Values.TrimExcess();
            placeholderValues.TrimExcess();
            components.Add(component);
        }

        summary = GetParseComponentsSummary(facilityConfiguration.Components.Count,
                                            components.Count,
                                            mandatoryValueExceptionCounter,
                                            valueMetadataCounter,
                                            parsedValueMetadataCounter,
                                            duplicateValueIdCounter,
                                            templateParserExceptionCounter,
                                            otherExceptionCounter);
        return components;
    }

    /// <summary>
    ///     Parses a single component.
    /// </summary>
    /// <param name="parsedComponent">The intermediate DTO of the UI structure.</param>
    /// <param name="availableValues">The available value descriptors of the component.</param>
    /// <param name="languageFile">The language files containing all glossary texts.</param>
    /// <param name="mandatoryExceptionCounter">A counter that is increment for each <see cref="MandatoryValueException" /> that occurred.</param>
    /// <returns>The final component representation.</returns>
    private Component BuildComponent(Generated.UiStructure.Component parsedComponent, IReadOnlyList<IValueDescriptor> availableValues, IReadOnlyDictionary<TextId, string> languageFile, ref int mandatoryExceptionCounter)
    {
        var componentType = MapComponentType(parsedComponent);

        // Use "static" value descriptors to allow also to get the caption even when there are multiple components (e.g. multiple heating circuits)
        string componentNameValueDescriptorId = GetStableValueDescriptorId(COMPONENT_CAPTION_VALUE_NAME, parsedComponent.Type, parsedComponent.ComponentIndex);
        // The System component may have no caption value. For any other component a missing
        // caption is counted as a mandatory violation, but the component is still built.
        var componentNameValueDescriptor = availableValues.FirstOrDefault(x => x.Id == componentNameValueDescriptorId);
        if (componentNameValueDescriptor == null && componentType != ComponentType.System)
        {
            Logger.Error("[ModelApiDtoConverter.BuildComponent] Mandatory 'componentName' not found!");
            mandatoryExceptionCounter++;

            // Continue since we are able to resolve a missing/outdated name of a component using the facility ID.
        }

        // Use "static" value descriptors to allow also to get the status when there are multiple components (e.g. multiple heating circuits)
        string statusValueDescriptorId = GetStableValueDescriptorId(ModelApiDtoConverterDefs.GetStatusValueName(parsedComponent.Type),
            parsedComponent.Type,
            parsedComponent.ComponentIndex);
        // The status descriptor is optional; when it is missing the component gets null.
        var statusValueDescriptor = availableValues.FirstOrDefault(x => x.Id == statusValueDescriptorId);
        var component = new Component(parsedComponent._Id, componentType, parsedComponent.ComponentIndex, statusValueDescriptor, componentNameValueDescriptor);

        // Let the values fall back per default.
        var writableComponent = (IValueDescriptorWritable) component;
        // These are the defaults for the component node itself. Its read permission comes from the
        // template, but it is never writable or overridable.
        writableComponent.ValueCategory   = ValueCategory.Default;
        writableComponent.ReadPermission  = ConvertPermission(parsedComponent.ReadPermission);
        writableComponent.WritePermission = Permission.None;
        writableComponent.IsOverridable   = false;
        return component;
    }

    /// <summary>
    ///     Converts the DTO enum to the BO enum.
    /// </summary>
    /// <param name="parsedComponent">The component to analyze.</param>
    /// <returns>The mapped <see cref="ComponentType" />.</returns>
    private ComponentType MapComponentType(Generated.UiStructure.Component parsedComponent)
    {
        try
        {
            return parsedComponent.Type switch
            {
                "System"                      => ComponentType.System,
                "HeatingCircuit"              => ComponentType.HeatingCircuit,
                "Boiler"                      => ComponentType.Boiler,
                "SecondaryBoiler"             => ComponentType.SecondaryBoiler,
                "DHW"                         => ComponentType.DHW,
                "BufferTank"                  => ComponentType.BufferTank,
                "BufferTankSystem"            => ComponentType.BufferTank,
                "BufferTankSystemDual"        => ComponentType.BufferTankDual,
                "Solar"                       => ComponentType.Solar,
                "SolarCircuit"                => ComponentType.SolarCircuit,
                "Cascade"                     => ComponentType.Cascade,
                "DifferenceControl"           => ComponentType.DifferenceControl,
                "CirculationPump"             => ComponentType.CirculationPump,
                "FeedSystem"                  => ComponentType.FeedSystem,
                "NetworkPump"                 => ComponentType.NetworkPump,
                "AnalogModule"                => ComponentType.AnalogModule,
                "CoreModule"                  => ComponentType.CoreModule,
                "DigitalModule"               => ComponentType.DigitalModule,
                "HeatingCircuitModule"        => ComponentType.HeatingCircuitModule,
                "HydraulicModule"             => ComponentType.HydraulicModule,
                "PelletModule"                => ComponentType.PelletModule,
                "ReturnFlowMixingValveModule" => ComponentType.ReturnFlowMixingValveModule,
                "RoomControlModule"           => ComponentType.RoomControlModule,
                "ThermostatController"        => ComponentType.ThermostatController,
                "EmvTest"                     => ComponentType.Undefined,
                "SafetyModeManagement"        => ComponentType.Undefined,
                "EES"                         => ComponentType.Ess,
                "AutonomousConsumer"          => ComponentType.AutonomousConsumer,
                "MaterialFeed"                => ComponentType.FeedSystem,
                "MaterialStorage"             => ComponentType.MaterialStorage,
                "Display"                     => ComponentType.Display,
                "RoomDisplay"                 => ComponentType.RoomDisplay,
                _                             => throw new ArgumentOutOfRangeException(nameof(parsedComponent), $"Component type mapping for '{parsedComponent.Type}' is not implemented."),
            };
        }
        catch (ArgumentOutOfRangeException e)
        {
            // Unknown component types are logged and become Undefined, so a new type does not
            // break template parsing.
            Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildComponent)}] {e.Message}");
            return ComponentType.Undefined;
        }
    }

    /// <summary>
    ///     Updates the <see cref="AbstractValueDescriptor{T}.CaptionTextId" /> of the provided components
    ///     based on the current initial values.
    ///     The <see cref="IValueDescriptor.FullQualifiedCaptionTextId" /> will also be updated in
    ///     case the caption changed.
    /// </summary>
    /// <param name="components">The components to update.</param>
    /// <param name="initialValues">The initial values of the <see cref="Component" />.</param>
    /// <param name="languageFile">The language file.</param>
    private static void UpdateComponentCaptions(IReadOnlyList<Component> components, IReadOnlyDictionary<string, IValue> initialValues, IReadOnlyDictionary<TextId, string> languageFile)
    {
        foreach (var component in components)
        {
            if (component.CaptionValueDescriptor is TextValueDescriptor descriptor)
            {
                // Go with original value.
                var textId = descriptor.DefaultTextId;
                // Priority is: the template default text ID, then the default text ID of the live
                // value if it differs, then the live plain text if no text ID exists at all.
                if (initialValues.TryGetValue(descriptor.Id, out var currentValue))
                {
                    if (currentValue is TextValue concreteValue)
                    {
                        // Always use the mutable values if available.
                        if (concreteValue.DefaultTextId != null && !Equals(textId, concreteValue.DefaultTextId))
                        {
                            textId = concreteValue.DefaultTextId;
                        }

                        // Use direct text IF the text ID is empty.
                        if (textId == null && !string.IsNullOrWhiteSpace(concreteValue.Value))
                        {
                            textId = new ConstantTextId(concreteValue.Value);
                        }
                    }
                }

                // Inject the new ID.
                ((IValueDescriptorWritable) component).CaptionTextId = textId;
            }

            // Update "full qualified" text IDs of the other components descriptors.
            string componentName = component.CaptionTextId?.ResolveText(languageFile);
            // Components whose caption cannot be resolved in the language file keep their
            // descriptors' full-qualified captions without a prefix.
            if (!string.IsNullOrWhiteSpace(componentName))
            {
                UpdateValueDescriptorFullQualifiedTextIds(component.GetAllValueDescriptors(),
                                                          componentName,
                                                          component.TypeCounter);
            }
        }
    }

    /// <summary>
    ///     Gets a static/stable value descriptor ID.
    /// </summary>
    /// <param name="valueName">The name of the value.</param>
    /// <param name="componentType">The component type.</param>
    /// <param name="componentIndex">The component index.</param>
    private static string GetStableValueDescriptorId(string valueName, string componentType, int componentIndex)
    {
        // Without a component type the bare value name is the ID, so values of different
        // components with equal names would collide.
        if (string.IsNullOrWhiteSpace(componentType))
        {
            return valueName;
        }

        // A negative index marks a component that exists only once. Example: type "System", index
        // -1, name "facilityID" gives "System.facilityID".
        if (componentIndex < 0)
        {
            // This is for independent components, such as the system component.
            return $"{componentType}.{valueName}";
        }

        // A null name gives an ID for the component itself, for example "Boiler.0".
        if (valueName == null)
        {
            return $"{componentType}.{componentIndex}";
        }

        return $"{componentType}.{componentIndex}.{valueName}";
    }

    /// <summary>
    ///     Updates the <see cref="IValueDescriptor.FullQualifiedCaptionTextId" /> of the provided
    ///     <see cref="Component" /> using the name of the (top-level) component.
    /// </summary>
    /// <param name="componentValues">The component to update.</param>
    /// <param name="componentName">The automatically resolved name of the component (using defaults).</param>
    /// <param name="componentIndex">The current component index.</param>
    private static void UpdateValueDescriptorFullQualifiedTextIds(IEnumerable<IValueDescriptor> componentValues, string componentName, int componentIndex)
    {
        // Avoid *unnecessary* instances all the time.
        if (string.IsNullOrWhiteSpace(componentName) || componentIndex < 0)
        {
            return;
        }

        // Create/share composite TextID instance.
        var prefixTextId = new ConstantTextId(componentIndex > 0 ? $"{componentName} {componentIndex}: " : componentName + ": ", false, false);

        // Iterate, skipping all "null" caption text IDs.
        foreach (var componentValue in componentValues)
        {
            var captionTextId = componentValue.FullQualifiedCaptionTextId;
            if (captionTextId != null)
            {
                // The existing full-qualified caption becomes the suffix. Running this twice on
                // the same descriptors would add the prefix twice.
                var updatedTextId = new CompositeTextId(prefixTextId, captionTextId);
                ((IValueDescriptorWritable) componentValue).FullQualifiedCaptionTextId = updatedTextId;
            }
        }
    }

    /// <summary>
    ///     Builds the instances of the <see cref="IValueDescriptor" />.
    /// </summary>
    /// <param name="parsedComponent">The current component DTO to process.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    /// <param name="idToNameMapping">Holds the LDM mapping of dynamic ID to the human-readable protocol name.</param>
    /// <param name="mandatoryValueExceptionCounter">A counter that is increment for each <see cref="MandatoryValueException" /> that occurred.</param>
    /// <param name="templateParserExceptionCounter">A counter that is increment for each <see cref="TemplateParserException" /> that occurred.</param>
    /// <param name="otherExceptionCounter">A counter that is increment for each (base-)<see cref="Exception" /> that occurred.</param>
    /// <returns>A list of all parsed value descriptors.</returns>
    private IReadOnlyList<IValueDescriptor> BuildValueDescriptors(Generated.UiStructure.Component parsedComponent, IReadOnlyDictionary<string, string> placeholderValues, BidirectionalMap<string, string> idToNameMapping, out int mandatoryValueExceptionCounter, out int templateParserExceptionCounter, out int otherExceptionCounter)
    {
        mandatoryValueExceptionCounter = 0;
        templateParserExceptionCounter = 0;
        otherExceptionCounter = 0;

        var valueDescriptors = new List<IValueDescriptor>();

        foreach (Generated.UiStructure.ValueMetadata parsedValue in parsedComponent.ValuesMetadata)
        {
            try
            {
                // Pick value items to ignore.
                if (ModelApiDtoConverterDefs.IsIgnoredValueType(parsedValue.Type))
                {
                    continue;
                }

                // Both _Id and Name are required. _Id is the key the controller uses on the wire,
                // and Name builds the stable ID used by the language file and the rest of the
                // application.
                string dynamicValueId = GrabStringValue(parsedValue.AdditionalProperties, "_Id");
                string valueName = GrabStringValue(parsedValue.AdditionalProperties, "Name")?.Trim();
                if (string.IsNullOrWhiteSpace(dynamicValueId))
                {
                    throw new MandatoryValueException("Mandatory field '_Id' was null or empty!");
                }

                if (string.IsNullOrWhiteSpace(valueName))
                {
                    throw new MandatoryValueException("Mandatory field 'Name' was null or empty!");
                }

                // Keep value names in sync with the language file (eg. translation keys).
                string valueId = GetStableValueDescriptorId(valueName, parsedComponent.Type, parsedComponent.ComponentIndex);

                // Create single value descriptor.
                IValueDescriptor descriptor = parsedValue.Type switch
                {
                    "NumberValue"                         => BuildFloatValueDescriptor(valueId, parsedValue, placeholderValues),
                    "LimitedNumberValue"                  => BuildFloatValueDescriptor(valueId, parsedValue, placeholderValues),
                    "TextValue"                           => BuildTextValueDescriptor(valueId, parsedValue, placeholderValues),
                    "StringValue"                         => BuildStringValueDescriptor(valueId, parsedValue, placeholderValues),
                    "StringListValue"                     => BuildStringSelectionValueDescriptor(valueId, parsedValue, placeholderValues),
                    "ManualStringListValue"               => BuildManualStringSelectionValueDescriptor(valueId, parsedValue, placeholderValues),
                    "BooleanValue"                        => BuildBooleanValueDescriptor(valueId, parsedValue, placeholderValues),
                    "TimeScheduleValue"                   => BuildTimeScheduleValueDescriptor(valueId, parsedValue, placeholderValues),
                    "ManualBoolValue"                     => BuildManualBooleanValueDescriptor(valueId, parsedValue, placeholderValues),
                    "ManualNumberParameter"               => BuildManualNumberParameterDescriptor(valueId, parsedValue, placeholderValues),
                    "TimestampValue"                      => BuildDateTimeDescriptor(valueId, parsedValue, placeholderValues),
                    "DirectionalManualNumberParameter"    => BuildManualNumberParameterDescriptor(valueId, parsedValue, placeholderValues),
                    "TargetPositionManualNumberParameter" => BuildManualNumberParameterDescriptor(valueId, parsedValue, placeholderValues),
                    "IntValue"                            => BuildIntValueDescriptor(valueId, parsedValue, placeholderValues),
                    "UIntValue"                           => BuildUnsignedIntValueDescriptor(valueId, parsedValue, placeholderValues),
                    "IpV4AddressValue"                    => null,
                    "PointArrayValue"                     => null,
                    "PointOfTimeValue"                    => null,
                    "RelationValue"                       => null,
                    "RelationArrayValue"                  => null,
                    _                                     => throw new TemplateParserException("Parsing of ValueMetadataType '" + parsedValue.Type + "' not known/implemented!"),
                };

                // Types that map to null above (IP address, points, relations) end here. They are
                // logged and skipped without a counter, and they never enter idToNameMapping.
                if (descriptor == null)
                {
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] " + $"Failed to parse value metadata.\nJSON: {parsedValue.ToIndentedJson()}");

                    continue;
                }

                // Update mapping.
                if (!idToNameMapping.Add(dynamicValueId, valueId))
                {
                    string message = $"Duplicate ID! '{valueId}': '{dynamicValueId}'";
                    Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] {message}");
                    throw new TemplateParserException(message);
                }

                // Update cache.
                valueDescriptors.Add(descriptor);
            }
            catch (MandatoryValueException e)
            {
                mandatoryValueExceptionCounter++;
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] " + $"Failed to parse value of type '{parsedValue.Type}': {e.Message}\n" + $"JSON: {parsedValue.ToIndentedJson()}", e);
            }
            catch (TemplateParserException e)
            {
                templateParserExceptionCounter++;
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] " + $"Failed to parse value of type '{parsedValue.Type}': {e.Message}\n" + $"JSON: {parsedValue.ToIndentedJson()}", e);
            }
            catch (Exception e)
            {
                otherExceptionCounter++;
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value of type '{parsedValue.Type}': {e.Message}", e);
            }
        }

        return valueDescriptors;
    }

    /// <summary>
    ///     Builds the menu tree node of a submenu including its values and child menus.
    /// </summary>
    /// <param name="parsedSubmenu">The current submenu DTO to process.</param>
    /// <param name="valueDescriptors">The previously parsed value descriptors.</param>
    /// <param name="idToNameMapping">Holds the LDM mapping of dynamic ID to the human-readable protocol name.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    /// <returns>The menu node or <see langword="null" /> for unsupported menus.</returns>
    private TreeNode<IValueDescriptor> BuildTreeNode(Generated.UiStructure.Submenu parsedSubmenu, IReadOnlyDictionary<string, IValueDescriptor> valueDescriptors, BidirectionalMap<string, string> idToNameMapping, IReadOnlyDictionary<string, string> placeholderValues)
    {
        // Only value-list menus are supported. Returning null removes this menu and all its
        // children from the tree.
        if (parsedSubmenu.Type != Generated.UiStructure.SubmenuType.ValueList)
        {
            Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] Unsupported menu type '{parsedSubmenu.Type}'");
            return null;
        }

        string dynamicMenuId = GrabStringValue(parsedSubmenu.AdditionalProperties, "_Id");
        // When no ReadPermission is present, or it cannot be parsed, default(Permission) is used.
        var parsedPermission = ParseMenuReadPermission(parsedSubmenu.AdditionalProperties, default);
        var textId = GrabTextId(parsedSubmenu.AdditionalProperties, "TextId", false, placeholderValues);

        if (textId == null)
        {
            Logger.Warn("[ModelApiDtoConverter.BuildTreeNode] 'TextId' for menu was null or empty.");
            // The menu is kept even without a caption, so that the values below it stay reachable.
            textId = new ConstantTextId("null");
        }

        // The menu node is a plain string descriptor. It carries only caption, permission and the
        // dynamic menu ID; it has no value.
        var menu = new StringValueDescriptor(dynamicMenuId);

        // Unused. Must be one of the "selectable" categories for this parent class.
        var writableMenu = (IValueDescriptorWritable) menu;
        writableMenu.ValueCategory   = ValueCategory.Default;
        writableMenu.ReadPermission  = parsedPermission;
        writableMenu.WritePermission = Permission.None;
        ApplyTextIds(menu, textId);

        var menuNode = new TreeNode<IValueDescriptor>(menu);

        var valueRefMenus = GrabValueRefMenus(parsedSubmenu.AdditionalProperties, "Values", false);
        foreach (var valueRefMenu in valueRefMenus ?? Enumerable.Empty<Generated.UiStructure.ValueRefMenu>())
        {
            // References to values that were never mapped are skipped without a log. Ignored value
            // types and failed descriptors end up here.
            if (!idToNameMapping.Forward.TryGet(valueRefMenu.ValueRef, out string valueId))
            {
                continue;
            }

            // The reference was mapped, but its descriptor was not kept for this component, for
            // example because of a duplicate stable ID.
            if (!valueDescriptors.TryGetValue(valueId, out var valueDescriptor))
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] Could not find value with id {valueId}.");
                continue;
            }

            var valueDescriptorNode = new TreeNode<IValueDescriptor>(valueDescriptor);
            menuNode.AddChild(valueDescriptorNode);
        }

        var subMenus = GrabSubmenus(parsedSubmenu.AdditionalProperties, "Submenus", false);
        foreach (var childMenu in subMenus ?? Enumerable.Empty<Generated.UiStructure.Submenu>())
        {
            var childTreeNode = BuildTreeNode(childMenu, valueDescriptors, idToNameMapping, placeholderValues);
            if (childTreeNode != null)
            {
                menuNode.AddChild(childTreeNode);
            }
        }

        return menuNode;
    }

    /// <summary>
    ///     Grabs the read permission for the sub menu (if any) or the <paramref name="defaultValue" />.
    /// </summary>
    /// <param name="parsedProperties">The additional properties.</param>
    /// <param name="defaultValue">The default value.</param>
    private Permission ParseMenuReadPermission(IDictionary<string, object> parsedProperties, Permission defaultValue)
    {
        try
        {
            if (parsedProperties == null
                || !parsedProperties.TryGetValue("ReadPermission", out var rawReadPermission))
            {
                return defaultValue;
            }

            switch (rawReadPermission)
            {
                case Generated.UiStructure.ReadPermission permission:
                {
                    return ConvertPermission(permission);
                }
                // The string is wrapped in a JObject so that Newtonsoft applies the same enum
                // rules as for the generated DTOs. Unknown names throw here and fall back to the
                // default value.
                case string text:
                {
                    // Wrap string into new JObject and let Newtonsoft parse it to the enum, using its own deserialization rules.
                    var json = new JObject(new JProperty("ReadPermission", text));
                    var dto = json["ReadPermission"].ToObject<Generated.UiStructure.ReadPermission>();
                    return ConvertPermission(dto);
                }
                default:
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseMenuReadPermission)}] Failed to parse permission '{rawReadPermission}' " + $"(type: {rawReadPermission?.GetType().Name})");

                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("[ModelApiDtoConverter.ParseMenuReadPermission] Failed to parse permission.", ex);
        }

        return defaultValue;
    }

    /// <summary>
    ///     Processes the system component and grabs its facility ID.
    /// </summary>
    /// <param name="systemComponent">The system component. Can be <see langword="null" />.</param>
    /// <param name="systemComponentValueDescriptors">The value descriptors of the system component. Can be <see langword="null" />.</param>
    /// <param name="initialValues">The initials values used to update.</param>
    /// <param name="facilityId">The facility ID set from the current process.</param>
    private bool TryProcessSystemComponent(Generated.UiStructure.Component systemComponent, IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, IReadOnlyDictionary<string, IValue> initialValues, out string facilityId)
    {
        if (systemComponent == null || systemComponentValueDescriptors == null)
        {
            Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(TryProcessSystemComponent)}] System component or it's value descriptors was null.");
            facilityId = null;
            return false;
        }

        return ProcessSystemComponentFacilityId(systemComponent, systemComponentValueDescriptors, initialValues, out facilityId);
    }

    /// <summary>
    ///     Grabs the facility ID from the initial values of the system component.
    /// </summary>
    /// <param name="systemComponent">The system component.</param>
    /// <param name="systemComponentValueDescriptors">The value descriptors of the system component.</param>
    /// <param name="initialValues">The initial values.</param>
    /// <param name="facilityId">The facility ID (if found).</param>
    /// <exception cref="TemplateParserException"></exception>
    private bool ProcessSystemComponentFacilityId(Generated.UiStructure.Component systemComponent, IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, IReadOnlyDictionary<string, IValue> initialValues, out string facilityId)
    {
        facilityId = null;

        string facilityIdValueDescriptorId = GetStableValueDescriptorId(FACILITY_ID_VALUE_NAME, systemComponent.Type, systemComponent.ComponentIndex);
        var facilityIdValueDescriptor = systemComponentValueDescriptors.FirstOrDefault(x => x.Id == facilityIdValueDescriptorId);
        if (facilityIdValueDescriptor == null)
        {
            Logger.Error("[ModelApiDtoConverter.TryProcessSystemComponent] No facility ID value definition found.");
            return false;
        }

        // The descriptor exists but no initial value with its ID was parsed, for example because
        // the value failed validation.
        if (!initialValues.TryGetValue(facilityIdValueDescriptor.Id, out var facilityIdValue))
        {
            Logger.Error("[ModelApiDtoConverter.TryProcessSystemComponent] No facility ID value found.");
            return false;
        }

        // The facility ID is always returned as a string. Numeric IDs are formatted with the
        // invariant culture, so "1234" never becomes "1,234" or similar.
        switch (facilityIdValue)
        {
            case StringValue stringValue:
                facilityId = stringValue.Value;
                break;

            case IntValue intValue:
                facilityId = intValue.Value.ToString(CultureInfo.InvariantCulture);
                break;

            case UnsignedIntValue unsignedIntValue:
                facilityId = unsignedIntValue.Value.ToString(CultureInfo.InvariantCulture);
                break;

            default:
                string message = "Facility ID value was of unexpected type: " + facilityIdValue.GetType().Name;
                Logger.Fatal(message);
                throw new TemplateParserException(message);
        }

        return true;
    }

    #endregion UI structure

    #region Values

    private IValue BuildFloatValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        double value = GrabDoubleValue(additionalProperties, "Value", true).Unpack();
        return new FloatValue(id, timestamp, value, isEditable, FloatType.Double);
    }

    private IValue BuildLimitedFloatValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        double value = GrabDoubleValue(additionalProperties, "Value", true).Unpack();

        // The reference limits are only mandatory for editable values.
        double? minRefValue = GrabDoubleValue(additionalProperties, "MinRefValue", isEditable);
        double? maxRefValue = GrabDoubleValue(additionalProperties, "MaxRefValue", isEditable);
        return new LimitedFloatValue(id, timestamp, value, isEditable, minRefValue, maxRefValue);
    }

    private IValue BuildTextValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        string value = GrabStringValue(additionalProperties, "Value");
        var defaultTextId = GrabTextId(additionalProperties, "DefaultValue", false);
        if (defaultTextId != null)
        {
            defaultTextId = TextIdTokenizer.GetCorrectedTextId(defaultTextId);
        }

        return new TextValue(id, timestamp, value, isEditable, defaultTextId);
    }

    private IValue BuildStringValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        string value = GrabStringValue(additionalProperties, "Value");
        return new StringValue(id, timestamp, value, isEditable);
    }

    private IValue BuildBoolValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        bool value = GrabBoolValue(additionalProperties, "Value").Unpack();
        return new BooleanValue(id, timestamp, value, isEditable);
    }

    private IValue BuildManualBoolValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        // Only the field that belongs to the mode is read. Under firmware control the ManualValue
        // field may be missing, and in manual override the Value field may be missing.
        int operationMode = GrabIntValue(additionalProperties, "OperationMode").Unpack();
        bool isOn;
        ValueMode mode;
        switch (operationMode)
        {
            case 0:
                isOn = GrabBoolValue(additionalProperties, "Value").Unpack();
                mode = ValueMode.FirmwareControl;
                break;

            case 1:
                isOn = GrabBoolValue(additionalProperties, "ManualValue").Unpack();
                mode = ValueMode.ManualOverride;
                break;

            default:
                throw new TemplateParserException($"Unknown operation mode integer '{operationMode}'");
        }

        return new DigitalValue(id, timestamp, isOn, mode, isEditable);
    }

    private IValue BuildManualNumberValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        double value = GrabDoubleValue(additionalProperties, "Value", true).Unpack();
        double manualValue = GrabDoubleValue(additionalProperties, "ManualValue", true).Unpack();
        int operationMode = GrabIntValue(additionalProperties, "OperationMode").Unpack();
        var mode = operationMode switch
        {
            0 => ValueMode.FirmwareControl,
            1 => ValueMode.ManualOverride,
            _ => throw new TemplateParserException($"Unknown operation mode integer '{operationMode}'"),
        };

        return new ManualFloatValue(id, timestamp, value, manualValue, mode, isEditable);
    }

    private IValue BuildDirectionalManualNumberValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        // The directional value wraps a ManualFloatValue, and the target-position value wraps the
        // directional one. Each builder reads its own extra field on top.
        var manualValue = (ManualFloatValue) BuildManualNumberValue(facilityValueItem, timestamp, idToNameMapping);

        int manualDirection = GrabIntValue(facilityValueItem.AdditionalProperties, "ManualDirection").Unpack();
        var direction = manualDirection switch
        {
            0 => ManualValueDirectionMode.Increment,
            1 => ManualValueDirectionMode.Decrement,
            2 => ManualValueDirectionMode.Nearest,
            3 => ManualValueDirectionMode.Unspecified,
            _ => throw new TemplateParserException($"Unknown manual direction mode integer '{manualDirection}'"),
        };

        return new DirectionalManualFloatValue(manualValue, direction);
    }

    private IValue BuildTargetPositionManualNumberValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var directionalValue = (DirectionalManualFloatValue) BuildDirectionalManualNumberValue(facilityValueItem, timestamp, idToNameMapping);
        // The flag is optional and defaults to false.
        bool isTargetPositionReached = GrabBoolValue(facilityValueItem.AdditionalProperties, "IsTargetPositionReached", false).GetValueOrDefault();
        return new TargetPositionManualFloatValue(directionalValue, isTargetPositionReached);
    }

    private IValue BuildIntValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        long value = GrabLongValue(additionalProperties, "Value").Unpack();
        return new IntValue(id, timestamp, value, isEditable, IntType.Int64);
    }

    private IValue BuildUnsignedIntValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        ulong value = GrabUnsignedLongValue(additionalProperties, "Value").Unpack();
        return new UnsignedIntValue(id, timestamp, value, isEditable, UIntType.UInt64);
    }

    private IValue BuildDateTimeValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        DateTime value = GrabDateTimeValue(additionalProperties, "Value").Unpack();
        // The offset comes from the Kind of the parsed DateTime. An unspecified Kind is treated as
        // local time.
        return new DateTimeValue(id, timestamp, new DateTimeOffset(value), isEditable);
    }

    private IValue BuildStringListValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        int value = GrabIntValue(additionalProperties, "Value").Unpack();

        // The selectable values are only mandatory for editable values.
        int[] selectablePossibleValues = GrabIntArrayValue(additionalProperties, "SelectablePossibleValues", isEditable);
        return new StringSelectionValue(id, timestamp, value, isEditable, selectablePossibleValues);
    }

    private IValue BuildManualStringListValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        int operationMode = GrabIntValue(additionalProperties, "OperationMode").Unpack();
        // The field that is not read stays 0, so it does not show the real value of that field.
        int value = 0;
        int manualValue = 0;
        ValueMode mode;
        switch (operationMode)
        {
            case 0:
                value = GrabIntValue(additionalProperties, "Value").Unpack();
                mode = ValueMode.FirmwareControl;
                break;

            case 1:
                manualValue = GrabIntValue(additionalProperties, "ManualValue").Unpack();
                mode = ValueMode.ManualOverride;
                break;

            default:
                throw new TemplateParserException($"Unknown operation mode integer '{operationMode}'");
        }

        // Selectable values are required only for editable values.
        int[] selectablePossibleValues = GrabIntArrayValue(additionalProperties, "SelectablePossibleValues", isEditable);
        return new ManualStringSelectionValue(id, timestamp, value, manualValue, mode, isEditable, selectablePossibleValues);
    }

    private IValue BuildTimeScheduleValue(Generated.UiStructure.ValueItem facilityValueItem, DateTime timestamp, BidirectionalMap<string, string> idToNameMapping)
    {
        var additionalProperties = facilityValueItem.AdditionalProperties;
        GrabCommonValueProperties(additionalProperties, idToNameMapping, out string id, out bool isEditable);

        // The value is mandatory. Anything other than a JSON object is a parser error.
        object rawValue = GrabValue(additionalProperties, "Value", true);
        if (rawValue is not JObject valueJson)
        {
            throw new TemplateParserException($"Value for 'Value' was of unexpected type. Expected: 'JObject', Actual: '{rawValue.GetType().Name}'. Caller: {nameof(BuildTimeScheduleValue)}");
        }

        Generated.UiStructure.TimeSchedule timeSchedule;
        try
        {
            timeSchedule = valueJson.ToObject<Generated.UiStructure.TimeSchedule>();
            if (timeSchedule == null)
            {
                throw new JsonSerializationException("Failed to serialize time schedule.");
            }
        }
        catch (Exception e)
        {
            throw new TemplateParserException($"Failed to convert 'JObject' to 'TimeSchedule'. Caller: {nameof(BuildTimeScheduleValue)}", e);
        }

        // An empty schedule is valid. It produces a value with no time frames.
        if (timeSchedule.TimeFrames.Count == 0)
        {
            Logger.Warn("[ModelApiDtoConverter.BuildTimeScheduleValue] Received time schedule without any time frames. An empty value will be the result.");
        }

        var timeFrames = new List<AbstractTimeFrame>(timeSchedule.TimeFrames.Count);
        foreach (var timeFrameDto in timeSchedule.TimeFrames)
        {
            var startTime = timeFrameDto.StartTime;
            var stopTime = timeFrameDto.StopTime;

            var startDay = CommonDefinitions.Weekday.GetDayOfWeekFromInt(startTime.WDay);
            // Example: 06:30 on the start day gives 6 * 60 + 30 = 390 minutes.
            int startTotalMinutes = startTime.Hour * 60 + startTime.Min;
            var stopDay = CommonDefinitions.Weekday.GetDayOfWeekFromInt(stopTime.WDay);
            int stopTotalMinutes = stopTime.Hour * 60 + stopTime.Min;

            timeFrames.Add(new TimeFrame(startDay, startTotalMinutes, stopDay, stopTotalMinutes));
        }

        return new TimeScheduleValue(id, timestamp, timeFrames, isEditable);
    }

    /// <summary>
    ///     Grabs all common properties of <see cref="IValue" />.
    /// </summary>
    /// <param name="additionalProperties">The additional properties to parse.</param>
    /// <param name="idToNameMapping">The mapping of dynamic value ID to protocol value name.</param>
    /// <param name="id">The ID of the value.</param>
    /// <param name="isEditable">Determines whether the value can be edited.</param>
    /// <exception cref="TemplateParserException"></exception>
    private void GrabCommonValueProperties(IDictionary<string, object> additionalProperties, BidirectionalMap<string, string> idToNameMapping, out string id, out bool isEditable)
    {
        // Value ID (human readable)
        string dynamicValueId = GrabStringValue(additionalProperties, "_Id");
        if (idToNameMapping.Forward.TryGet(dynamicValueId, out string descriptorId))
        {
            id = descriptorId;
        }
        else
        {
            string message = "Could not find an ID mapping for the dynamic ID: " + dynamicValueId;
            Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(GrabCommonValueProperties)}] {message}");
            throw new TemplateParserException(message);
        }

        // Editable
        isEditable = GrabBoolValue(additionalProperties, "Editable").Unpack();
    }

    #endregion Values

    #region Value descriptors

    /// <summary>
    ///     Builds the float value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private FloatValueDescriptor BuildFloatValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var additionalProperties = parsedValue.AdditionalProperties;
        var category = parsedValue.ValueCategory;

        // Unit (mandatory for numbers)
        var textId = GrabUnitValue(additionalProperties, "UnitId", "UnitTextId", false);

        // Digits (mandatory for numbers)
        int digits = GrabIntValue(additionalProperties, "Decimal").Unpack();

        FloatValueDescriptor descriptor;
        if (category is Generated.UiStructure.ValueCategory.Parameter or Generated.UiStructure.ValueCategory.ManualValue)
        {
            // Min (mandatory at least for settings)
            double minValue = GrabDoubleValue(additionalProperties, "Min", true).Unpack();

            // Max (mandatory at least for settings)
            double maxValue = GrabDoubleValue(additionalProperties, "Max", true).Unpack();

            // Equal limits are only logged. The descriptor is still built with a range of zero
            // width.
            if (Math.Abs(minValue - maxValue) < 0.000001f)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildFloatValueDescriptor)}] Equal minimum and maximum {minValue} for '{valueId}'");
            }

            // Step width (optional)
            double? stepWidthValue = GrabDoubleValue(additionalProperties, "StepWidth", false);

            // Default value (optional, fallback: minimum)
            double? defaultValue = GrabDoubleValue(additionalProperties, "DefaultValue", false);

            // A missing default falls back to the minimum. A missing step width is passed as -1
            // and is only set on the property when it is present.
            descriptor = new FloatValueDescriptor(valueId, digits, minValue, maxValue, defaultValue ?? minValue, stepWidthValue ?? -1);
            if (stepWidthValue.HasValue)
            {
                descriptor.StepWidth = stepWidthValue.Value;
            }
        }
        else
        {
            // Values that are not settings carry no limits.
            descriptor = new FloatValueDescriptor(valueId, digits, -1);
        }

        ((IValueDescriptorWritable) descriptor).UnitTextId = textId;
        ApplyCommonValues(descriptor, parsedValue, placeholderValues);
        return descriptor;
    }

    /// <summary>
    ///     Builds the text value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private StringValueDescriptor BuildTextValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var additionalProperties = parsedValue.AdditionalProperties;
        var category = parsedValue.ValueCategory;

        var defaultValueId = GrabTextId(additionalProperties, "DefaultValue", false, placeholderValues);

        var textCorrectedId = defaultValueId == null ? null : TextIdTokenizer.GetCorrectedTextId(defaultValueId);
        if (textCorrectedId == null)
        {
            Logger.Warn("[ModelApiDtoConverter.BuildTextValueDescriptor] No default text ID found.");
            // An empty constant is used so that the descriptor never has a null default.
            textCorrectedId = new ConstantTextId("", false, false);
        }

        // Only parameter needs limited text.
        if (category != Generated.UiStructure.ValueCategory.Parameter)
        {
            var unlimitedTextDescriptor = new TextValueDescriptor(valueId, textCorrectedId);
            ApplyCommonValues(unlimitedTextDescriptor, parsedValue, placeholderValues);
            return unlimitedTextDescriptor;
        }

        // Mandatory
        int minLength = GrabIntValue(additionalProperties, "MinLength").Unpack();

        // Mandatory
        int maxLength = GrabIntValue(additionalProperties, "MaxLength").Unpack();
        var limitedTextDescriptor = new TextValueDescriptor(valueId, textCorrectedId, minLength, maxLength);
        ApplyCommonValues(limitedTextDescriptor, parsedValue, placeholderValues);

        return limitedTextDescriptor;
    }

    /// <summary>
    ///     Builds the string value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private StringValueDescriptor BuildStringValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var additionalProperties = parsedValue.AdditionalProperties;

        int? someMinLength = GrabIntValue(additionalProperties, "MinLength", false);
        int? someMaxLength = GrabIntValue(additionalProperties, "MaxLength", false);

        StringValueDescriptor descriptor;
        // Limits are used only when both are present. With only one of them the string is
        // unlimited.
        if (someMinLength.HasValue && someMaxLength.HasValue)
        {
            descriptor = new StringValueDescriptor(valueId, someMinLength.Value, someMaxLength.Value);
        }
        else
        {
            descriptor = new StringValueDescriptor(valueId);
        }

        ApplyCommonValues(descriptor, parsedValue, placeholderValues);
        return descriptor;
    }

    /// <summary>
    ///     Builds the string selection value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private StringSelectionValueDescriptor BuildStringSelectionValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        // Mandatory
        var possibleValues = GrabPossibleStringSelectionValues(parsedValue, "PossibleValues", true);
        var descriptor = new StringSelectionValueDescriptor(valueId, possibleValues);
        ApplyCommonValues(descriptor, parsedValue, placeholderValues);

        return descriptor;
    }

    /// <summary>
    ///     Builds the manual string selection value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private StringSelectionValueDescriptor BuildManualStringSelectionValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        // Mandatory
        var possibleValues = GrabPossibleStringSelectionValues(parsedValue, "PossibleValues", true);
        var descriptor = new ManualStringSelectionValueDescriptor(valueId, possibleValues);
        ApplyCommonValues(descriptor, parsedValue, placeholderValues);
        var writableDescriptor = (IValueDescriptorWritable) descriptor;
        // Set after ApplyCommonValues, which would otherwise overwrite the category and the
        // overridable flag from the template.
        writableDescriptor.ValueCategory   = ValueCategory.Parameter;
        writableDescriptor.IsOverridable   = _isParsingComponentWithForcableValues;
        // Write permission becomes ExpertForcable only during the hardware parse. Otherwise the
        // permission from the template is kept.
        writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.ExpertForcable : descriptor.WritePermission;

        return descriptor;
    }

    /// <summary>
    ///     Builds the boolean value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private BooleanValueDescriptor BuildBooleanValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        // Optional
        bool? defaultValue = GrabBoolValue(parsedValue.AdditionalProperties, "DefaultValue", false);
        var descriptor = defaultValue.HasValue ? new BooleanValueDescriptor(valueId, defaultValue.Value) : new BooleanValueDescriptor(valueId);

        ApplyCommonValues(descriptor, parsedValue, placeholderValues);
        return descriptor;
    }

    /// <summary>
    ///     Builds the manual boolean value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private DigitalValueDescriptor BuildManualBooleanValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var descriptor = new DigitalValueDescriptor(valueId);
        ApplyCommonValues(descriptor, parsedValue, placeholderValues);
        var writableDescriptor = (IValueDescriptorWritable) descriptor;
        writableDescriptor.IsOverridable = _isParsingComponentWithForcableValues;
        writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.ExpertForcable : descriptor.WritePermission;

        // As with the other manual descriptors, these overrides must come after ApplyCommonValues.
        writableDescriptor.ValueCategory = ValueCategory.Parameter;
        return descriptor;
    }

    /// <summary>
    ///     Builds the manual number value descriptor (float value (use instead of the legacy int value),
    ///     forcable or not.)
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private FloatValueDescriptor BuildManualNumberParameterDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var descriptor = BuildFloatValueDescriptor(valueId, parsedValue, placeholderValues);
        var writableDescriptor = (IValueDescriptorWritable) descriptor;
        writableDescriptor.IsOverridable = _isParsingComponentWithForcableValues;
        writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.ExpertForcable : descriptor.WritePermission;

        writableDescriptor.ValueCategory = ValueCategory.Parameter;
        return descriptor;
    }

    /// <summary>
    ///     Builds the integer value (deprecated with the float value (use instead of the legacy integer value)) descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private IntValueDescriptor BuildIntValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var additionalProperties = parsedValue.AdditionalProperties;
        var category = parsedValue.ValueCategory;

        // Unit (mandatory for numbers)
        var textId = GrabUnitValue(additionalProperties, "UnitId", "UnitTextId", false);

        // Step width (optional)
        long stepWidthValue = GrabLongValue(additionalProperties, "StepWidth", false) ?? -1;

        IntValueDescriptor descriptor;
        if (category is Generated.UiStructure.ValueCategory.Parameter or Generated.UiStructure.ValueCategory.ManualValue)
        {
            // Min (mandatory at least for settings)
            long minValue = GrabLongValue(additionalProperties, "Min").Unpack();

            // Max (mandatory at least for settings)
            long maxValue = GrabLongValue(additionalProperties, "Max").Unpack();

            if (minValue == maxValue)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildIntValueDescriptor)}] " + $"Equal minimum and maximum {minValue} for '{valueId}'");
            }

            // Default value (optional, fallback: minimum)
            long? defaultValue = GrabLongValue(additionalProperties, "DefaultValue", false);

            descriptor = new IntValueDescriptor(valueId, minValue, maxValue, defaultValue ?? minValue, stepWidthValue);
        }
        else
        {
            descriptor = new IntValueDescriptor(valueId, stepWidthValue);
        }

        ((IValueDescriptorWritable) descriptor).UnitTextId = textId;
        ApplyCommonValues(descriptor, parsedValue, placeholderValues);

        return descriptor;
    }

    /// <summary>
    ///     Builds the unsigned integer value (deprecated with the float value (use instead of the legacy
    ///     unsigned integer value)) descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private UnsignedIntValueDescriptor BuildUnsignedIntValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var additionalProperties = parsedValue.AdditionalProperties;
        var category = parsedValue.ValueCategory;

        // Unit (mandatory for numbers)
        var textId = GrabUnitValue(additionalProperties, "UnitId", "UnitTextId", false);

        // Step width (optional)
        ulong stepWidthValue = GrabUnsignedLongValue(additionalProperties, "StepWidth", false) ?? 0;

        UnsignedIntValueDescriptor descriptor;
        if (category is Generated.UiStructure.ValueCategory.Parameter or Generated.UiStructure.ValueCategory.ManualValue)
        {
            // Min (mandatory at least for settings)
            ulong minValue = GrabUnsignedLongValue(additionalProperties, "Min").Unpack();

            // Max (mandatory at least for settings)
            ulong maxValue = GrabUnsignedLongValue(additionalProperties, "Max").Unpack();

            if (minValue == maxValue)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildUnsignedIntValueDescriptor)}] " + $"Equal minimum and maximum {minValue} for '{valueId}'");
            }

            // Default value (optional, fallback: minimum)
            ulong? defaultValue = GrabUnsignedLongValue(additionalProperties, "DefaultValue", false);

            descriptor = new UnsignedIntValueDescriptor(valueId, minValue, maxValue, defaultValue ?? minValue, stepWidthValue);
        }
        else
        {
            descriptor = new UnsignedIntValueDescriptor(valueId, stepWidthValue);
        }

        ((IValueDescriptorWritable) descriptor).UnitTextId = textId;
        ApplyCommonValues(descriptor, parsedValue, placeholderValues);

        return descriptor;
    }

    /// <summary>
    ///     Builds the date time value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private DateTimeValueDescriptor BuildDateTimeDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var descriptor = new DateTimeValueDescriptor(valueId);
        ApplyCommonValues(descriptor, parsedValue, placeholderValues);

        return descriptor;
    }

    /// <summary>
    ///     Builds the time schedule value descriptor.
    /// </summary>
    /// <param name="valueId">The human readable value ID (e.g. from the language file).</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private TimeScheduleValueDescriptor BuildTimeScheduleValueDescriptor(string valueId, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var descriptor = new TimeScheduleValueDescriptor(valueId);
        ApplyCommonValues(descriptor, parsedValue, placeholderValues);
        ((IValueDescriptorWritable) descriptor).ValueCategory = ValueCategory.Selectable;

        return descriptor;
    }

    /// <summary>
    ///     Applies common properties of <see cref="IValueDescriptor" />.
    /// </summary>
    /// <param name="valueDescriptor">The value descriptor to update.</param>
    /// <param name="parsedValue">The DTO metadata model.</param>
    /// <param name="placeholderValues">
    ///     The placeholder values that must be replaced inside text IDs. Must contain the base name
    ///     since this method does not manipulate the placeholders.
    /// </param>
    private void ApplyCommonValues(IValueDescriptor valueDescriptor, Generated.UiStructure.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
    {
        var additionalProperties = parsedValue.AdditionalProperties;

        // Mandatory
        var textId = GrabTextId(additionalProperties, "TextId", true, placeholderValues);

        // Optional
        var fullQualifiedCaptionTextId = GrabTextId(additionalProperties, "FullQualifiedTextId", false, placeholderValues);

        // Read permission
        var readPermission = ConvertPermission(parsedValue.ReadPermission);

        // Write permission
        var writePermission = ConvertPermission(parsedValue.WritePermission);

        // Category
        var category = parsedValue.ValueCategory;
        bool isOverridable = false;
        ValueCategory valueCategoryBo;
        // The mapping shifts names: template Parameter becomes ConfigEditable, LiveValue becomes
        // Parameter, and ManualValue becomes an overridable Parameter. Any other category fails
        // the whole descriptor.
        switch (category)
        {
            case Generated.UiStructure.ValueCategory.Parameter:
                valueCategoryBo = ValueCategory.ConfigEditable;
                break;

            case Generated.UiStructure.ValueCategory.LiveValue:
                valueCategoryBo = ValueCategory.Parameter;
                break;

            case Generated.UiStructure.ValueCategory.ManualValue:
                isOverridable = true;
                valueCategoryBo = ValueCategory.Parameter;
                break;

            default:
                throw new TemplateParserException($"Unknown value category: {category}");
        }

        var writableValueDescriptor = (IValueDescriptorWritable) valueDescriptor;
        writableValueDescriptor.ReadPermission = readPermission;
        writableValueDescriptor.WritePermission = writePermission;
        writableValueDescriptor.ValueCategory = valueCategoryBo;
        writableValueDescriptor.IsOverridable = isOverridable;

        // Without a text ID the trimmed Name is shown as a constant, or "<null-text-id>" if Name
        // is also missing.
        if (textId.IsNullOrEmpty())
        {
            Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ApplyCommonValues)}] " + $"Text ID was null or empty! JSON:\n{parsedValue.ToIndentedJson()}");
            textId = new ConstantTextId(GrabStringValue(additionalProperties, "Name")?.Trim() ?? "<null-text-id>");
        }

        ApplyTextIds(writableValueDescriptor, textId);

        // The full-qualified caption is optional and may stay null.
        // UpdateValueDescriptorFullQualifiedTextIds then skips that descriptor.
        writableValueDescriptor.FullQualifiedCaptionTextId = TextIdTokenizer.GetCorrectedTextId(fullQualifiedCaptionTextId);
    }

    /// <summary>
    ///     Applies the correct text IDs.
    ///     This is necessary since for some text IDs both the 'text' and 'info' mappings are used.
    /// </summary>
    /// <param name="writableValueDescriptor">The descriptor.</param>
    /// <param name="textId">The text ID.</param>
    private static void ApplyTextIds(IValueDescriptorWritable writableValueDescriptor, ITextId textId)
    {
        if (textId == null)
        {
            return;
        }

        writableValueDescriptor.CaptionTextId = TextIdTokenizer.GetCorrectedTextId(textId);
        // The info text ID is derived from the same ID with the "info-" prefix, so each caption
        // has a matching info entry.
        writableValueDescriptor.InfoTextId = TextIdTokenizer.GetCorrectedTextId(textId, "info-");
    }

    /// <summary>
    ///     Grabs the 'Unit' property.
    /// </summary>
    /// <param name="additionalProperties">The additional properties to parse.</param>
    /// <param name="idName">The property name of the ID value.</param>
    /// <param name="textIdName">The property name of the text ID value.</param>
    /// <param name="isMandatory">Determines whether the value is mandatory.</param>
    /// <param name="caller">The method that called this method.</param>
    private static ITextId GrabUnitValue(IDictionary<string, object> additionalProperties, string idName, string textIdName, bool isMandatory, [CallerMemberName] string caller = null)
    {
        int? unitId = GrabIntValue(additionalProperties, idName, isMandatory, caller);
        // Units that should not be shown return null before the text ID is read, so their text ID
        // does not need to exist.
        if (!CommonDefinitions.Units.ShouldIncludeUnit(unitId))
        {
            // No need to process text IDs.
            return null;
        }

        var textId = GrabTextId(additionalProperties, textIdName, isMandatory, caller);
        if (textId == null)
        {
            return null;
        }

        textId = TextIdTokenizer.GetCorrectedTextId(textId);

        return textId;
    }

    /// <summary>
    ///     Grabs a possible string selection values.
    /// </summary>
    /// <param name="parsedValue">The previous additional value properties.</param>
    /// <param name="name">The name of the value to extract.</param>
    /// <param name="isMandatory">Determines whether the value is mandatory.</param>
    /// <param name="caller">The method that called this method.</param>
    /// <returns>The read-only list of all available possible values.</returns>
    private IReadOnlyDictionary<int, StringSelectionOption> GrabPossibleStringSelectionValues(Generated.UiStructure.ValueMetadata parsedValue, string name, bool isMandatory, [CallerMemberName] string caller = null)
    {
        object value = GrabValue(parsedValue.AdditionalProperties, name, isMandatory, caller);
        if (value == null)
        {
            string message = "Possible value selection was null. Caller: " + caller;
            Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(GrabPossibleStringSelectionValues)}] {message}");
            // A missing list gives an empty dictionary instead of failing the descriptor.
            return new Dictionary<int, StringSelectionOption>();
        }

        Generated.UiStructure.PossibleValue[] possibleValues;
        try
        {
            // A value that is not a JArray gives null and is reported below as an unexpected type.
            possibleValues = (value as JArray)?.ToObject<Generated.UiStructure.PossibleValue[]>();
        }
        catch (Exception e)
        {
            throw new TemplateParserException("Failed to convert JArray to possible value array. Caller: " + caller, e);
        }

        if (possibleValues == null)
        {
            throw new TemplateParserException($"Possible value array was of unexpected type '{value.GetType().Name}' " + $"Caller: {caller}");
        }

        var selectionOptions = new Dictionary<int, StringSelectionOption>(possibleValues.Length);
        foreach (var entry in possibleValues)
        {
            int selectionValue = entry.Value;
            var textId = TextIdTokenizer.Parse(entry.TextId);
            textId = TextIdTokenizer.GetCorrectedTextId(textId);
            // The check uses the raw text, so an empty entry gets the fallback "Value 3 (no
            // text-ID)" for the selection value 3, whatever Parse returned.
            if (string.IsNullOrWhiteSpace(entry.TextId))
            {
                var jsonString = parsedValue.ToIndentedJson();
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringSelectionValueDescriptor)}] 'TextId' is empty. JSON:\n{jsonString}");
                textId = new ConstantTextId($"Value {selectionValue} (no text-ID)"); // Fallback.
            }

            // From BoilerControlPanel point of view all values are write-able for service as per default.
            // However, while combustion/operation not all values may be changed.
            string iconId = entry.IconId;
            var writePermission = ConvertPermission(entry.WritePermission, false);
            // An option without its own write permission can be written by Customer.
            var parsedEntry = new StringSelectionOption(selectionValue, textId, iconId, writePermission ?? Permission.Customer);
            if (!selectionOptions.TryAdd(parsedEntry.Key, parsedEntry))
            {
                // On a duplicate key the first option is kept.
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringSelectionValueDescriptor)}] Duplicate selection key found: '{entry.Value}', ID: {entry._Id}");
            }
        }

        return selectionOptions;
    }

    /// <param name="parsedPermission">The permission to convert.</param>
    /// <param name="isMandatory"><see langword="true" />, in case the permission must exist.</param>
    /// <param name="caller">The caller of this method.</param>
    /// <exception cref="MandatoryValueException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    private static Permission? ConvertPermission(Generated.UiStructure.PossibleValueWritePermission? parsedPermission, bool isMandatory, [CallerMemberName] string caller = null)
    {
        if (!parsedPermission.HasValue)
        {
            if (isMandatory)
            {
                throw new MandatoryValueException("Mandatory permissions was null! Caller: " + caller);
            }

            return null;
        }

        var permissionBo = parsedPermission.Value switch
        {
            Generated.UiStructure.PossibleValueWritePermission.Customer  => Permission.Customer,
            Generated.UiStructure.PossibleValueWritePermission.Expert    => Permission.Expert,
            Generated.UiStructure.PossibleValueWritePermission.Service   => Permission.Service,
            Generated.UiStructure.PossibleValueWritePermission.Developer => Permission.Developer,
            Generated.UiStructure.PossibleValueWritePermission.None      => Permission.None,
            Generated.UiStructure.PossibleValueWritePermission.INVALID   => Permission.None,
            _                                                            => throw new ArgumentOutOfRangeException(nameof(parsedPermission)),
        };

        return permissionBo;
    }

    private static Permission ConvertPermission(Generated.UiStructure.ReadPermission readPermission)
    {
        return readPermission switch
        {
            Generated.UiStructure.ReadPermission.Customer  => Permission.Customer,
            Generated.UiStructure.ReadPermission.Service   => Permission.Service,
            Generated.UiStructure.ReadPermission.Developer => Permission.Developer,
            Generated.UiStructure.ReadPermission.Expert    => Permission.Expert,
            Generated.UiStructure.ReadPermission.None      => Permission.None,
            _                                              => throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, $"Mapping for permission '{readPermission}' not implemented!"),
        };
    }

    private static Permission ConvertPermission(Generated.UiStructure.ComponentReadPermission readPermission)
    {
        return readPermission switch
        {
            Generated.UiStructure.ComponentReadPermission.Customer  => Permission.Customer,
            Generated.UiStructure.ComponentReadPermission.Service   => Permission.Service,
            Generated.UiStructure.ComponentReadPermission.Developer => Permission.Developer,
            Generated.UiStructure.ComponentReadPermission.Expert    => Permission.Expert,
            Generated.UiStructure.ComponentReadPermission.None      => Permission.None,
            Generated.UiStructure.ComponentReadPermission.INVALID   => Permission.None,
            _                                                       => throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, $"Mapping for permission '{readPermission}' not implemented!"),
        };
    }

    private static Permission ConvertPermission(Generated.UiStructure.WritePermission writePermission)
    {
        return writePermission switch
        {
            Generated.UiStructure.WritePermission.Customer  => Permission.Customer,
            Generated.UiStructure.WritePermission.Service   => Permission.Service,
            Generated.UiStructure.WritePermission.Developer => Permission.Developer,
            Generated.UiStructure.WritePermission.Expert    => Permission.Expert,
            Generated.UiStructure.WritePermission.None      => Permission.None,
            _                                               => throw new ArgumentOutOfRangeException(nameof(writePermission), writePermission, $"Mapping for permission '{writePermission}' not implemented!"),
        };
    }

    /// <summary>
    ///     Grabs all sub menus of the current additional properties.
    /// </summary>
    /// <param name="additionalProperties">The additional properties of a current value metadata model.</param>
    /// <param name="name">The name of the property to extract.</param>
    /// <param name="isMandatory">Determines whether the property must not be absent.</param>
    /// <param name="caller">The calling method.</param>
    /// <exception cref="TemplateParserException"></exception>
    private static Generated.UiStructure.Submenu[] GrabSubmenus(IDictionary<string, object> additionalProperties, string name, bool isMandatory, [CallerMemberName] string caller = null)
    {
        object value = GrabValue(additionalProperties, name, isMandatory, caller);
        if (value == null)
        {
            return null;
        }

        Generated.UiStructure.Submenu[] submenus;
        try
        {
            submenus = (value as JArray)?.ToObject<Generated.UiStructure.Submenu[]>();
        }
        catch (Exception e)
        {
            throw new TemplateParserException("Failed to convert JArray to submenu array. Caller: " + caller, e);
        }

        if (submenus == null)
        {
            throw new TemplateParserException($"Submenu array was of unexpected type '{value.GetType().Name}' " + $"Caller: {caller}");
        }

        return submenus;
    }

    /// <summary>
    ///     Grabs all value reference menus of the current additional properties.
    /// </summary>
    /// <param name="additionalProperties">The additional properties of a current value metadata model.</param>
    /// <param name="name">The name of the property to extract.</param>
    /// <param name="isMandatory">Determines whether the property must not be absent.</param>
    /// <param name="caller">The calling method.</param>
    /// <exception cref="TemplateParserException"></exception>
    private static Generated.UiStructure.ValueRefMenu[] GrabValueRefMenus(IDictionary<string, object> additionalProperties, string name, bool isMandatory, [CallerMemberName] string caller = null)
    {
        object value = GrabValue(additionalProperties, name, isMandatory, caller);
        if (value == null)
        {
            return null;
        }

        Generated.UiStructure.ValueRefMenu[] valueRefMenus;
        try
        {
            valueRefMenus = (value as JArray)?.ToObject<Generated.UiStructure.ValueRefMenu[]>();
        }
        catch (Exception e)
        {
            throw new TemplateParserException("Failed to convert JArray to value ref menu array. Caller: " + caller, e);
        }

        if (valueRefMenus == null)
        {
            throw new TemplateParserException($"Value ref menu array was of unexpected type '{value.GetType().Name}' " + $"Caller: {caller}");
        }

        return valueRefMenus;
    }

    /// <summary>
    ///     Builds the parsing summary for <see cref="ParseInitialValues" />.
    /// </summary>
    /// <param name="facilityValuesCounter">The counter of values in the UI structure.</param>
    /// <param name="parsedValuesCounter">The counter of values that were parsed successfully.</param>
    /// <param name="mandatoryValueViolationCounter">The counter of the total amount of violated values.</param>
    /// <param name="duplicateValueIdCounter">The counter of duplicate value IDs (always an error).</param>
    /// <param name="parserExceptionCounter">The counter of the total amount of <see cref="TemplateParserException" />.</param>
    /// <param name="otherExceptionCounter">The counter of the total amount of other <see cref="Exception" />.</param>
    /// <returns>The summary.</returns>
    private static string GetParseInitialValuesSummary(int facilityValuesCounter, int parsedValuesCounter, int mandatoryValueViolationCounter, int duplicateValueIdCounter, int parserExceptionCounter, int otherExceptionCounter)
    {
        var builder = new StringBuilder();
        // Example line: "- Count of parsed values" padded to 35 characters, then ": 118/120".
        builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed values", parsedValuesCounter, facilityValuesCounter).AppendLine();

        if (mandatoryValueViolationCounter != 0)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Mandatory value violations", mandatoryValueViolationCounter).AppendLine();
        }

        if (duplicateValueIdCounter != 0)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Found duplicate value IDs", duplicateValueIdCounter).AppendLine();
        }

        if (parserExceptionCounter != 0)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of parser exceptions", parserExceptionCounter).AppendLine();
        }

        if (otherExceptionCounter != 0)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of other exceptions", otherExceptionCounter).AppendLine();
        }

        return builder.ToString();
    }

    /// <summary>
    ///     Builds the parsing summary for <see cref="ParseComponents" />.
    /// </summary>
    /// <param name="componentsCounter">The counter of components in the UI structure.</param>
    /// <param name="parsedComponentsCounter">The counter of components that were parsed successfully.</param>
    /// <param name="mandatoryValueViolationCounter">The counter of the total amount of violated values.</param>
    /// <param name="valueMetadataCounter">The counter of value metadata entries.</param>
    /// <param name="parsedValueMetadataCounter">The counter of value metadata entries that were parsed successfully.</param>
    /// <param name="duplicateValueIdCounter">The counter of duplicate value IDs (always an error).</param>
    /// <param name="parserExceptionCounter">The counter of the total amount of <see cref="TemplateParserException" />.</param>
    /// <param name="otherExceptionCounter">The counter of the total amount of other <see cref="Exception" />.</param>
    /// <returns>The summary.</returns>
    private static string GetParseComponentsSummary(int componentsCounter, int parsedComponentsCounter, int mandatoryValueViolationCounter, int valueMetadataCounter, int parsedValueMetadataCounter, int duplicateValueIdCounter, int parserExceptionCounter, int otherExceptionCounter)
    {
        var builder = new StringBuilder();
        builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed components", parsedComponentsCounter, componentsCounter).AppendLine();
        builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed value metadata", parsedValueMetadataCounter, valueMetadataCounter).AppendLine();

        if (mandatoryValueViolationCounter != 0)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Mandatory value violations", mandatoryValueViolationCounter).AppendLine();
        }

        if (duplicateValueIdCounter != 0)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Found duplicate value IDs", duplicateValueIdCounter).AppendLine();
        }

        if (parserExceptionCounter != 0)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of parser exceptions", parserExceptionCounter).AppendLine();
        }

        if (otherExceptionCounter != 0)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of other exceptions", otherExceptionCounter).AppendLine();
        }

        return builder.ToString();
    }

    #endregion Value descriptors

    #region Private methods

    /// <summary>
    ///     Generates a new DTO model ID.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static string GetNewModelId()
    {
        // A new GUID string for every call, so no two payloads share an ID.
        return Guid.NewGuid().ToString();
    }

    /// <summary>
    ///     Converts raw file bytes into a DTO.
    /// </summary>
    private static Generated.Pdb.File EncodeFileContentBytes(byte[] fileContent, Generated.Pdb.FileContentFormat format = Generated.Pdb.FileContentFormat.Base64)
    {
        string encodedContent;
        switch (fileContent)
        {
            case null:
                encodedContent = string.Empty;
                break;
            // The {} pattern matches any non-null array. Only Base64 is supported; any other
            // format throws.
            case {} when format == Generated.Pdb.FileContentFormat.Base64:
                encodedContent = Convert.ToBase64String(fileContent);
                break;
            default:
                throw new NotSupportedException($"Format {format} not supported/implemented!");
        }

        return new Generated.Pdb.File
        {
            Id = GetNewModelId(),
            FileContentFormat = format,
            FileContent = encodedContent,
            FileInfo = new Generated.Pdb.FileInfo
            {
                Id = GetNewModelId(),
                FileName = string.Empty,
                FileSize = Convert.ToUInt32(fileContent?.Length ?? 0),
                FileSuffix = string.Empty,
                RelativeFilePath = string.Empty,
                AbsoluteFilePath = string.Empty,
            },
        };
    }

    /// <summary>
    ///     Converts a DTO into raw file bytes.
    /// </summary>
    private static byte[] DecodeFileContentBytes(Generated.Pdb.File fileDto)
    {
        if (fileDto == null)
        {
            throw new ArgumentNullException(nameof(fileDto));
        }

        var format = fileDto.FileContentFormat;
        string encodedFileContent = fileDto.FileContent ?? string.Empty;

        if (format == Generated.Pdb.FileContentFormat.Base64)
        {
            // An empty string decodes to an empty array. Text that is not valid Base64 throws a
            // FormatException.
            return Convert.FromBase64String(encodedFileContent);
        }

        throw new NotSupportedException($"Format {format} not supported/implemented!");
    }

    /// <summary>
    ///     Converts a DTO into its UTF-8 text content.
    /// </summary>
    private static string DecodeFileContent(Generated.Pdb.File fileDto)
    {
        byte[] fileBytes = DecodeFileContentBytes(fileDto);
        return Encoding.UTF8.GetString(fileBytes);
    }

    /// <summary>
    ///     Converts a language
    /// </summary>
    /// <param name="lang"></param>
    private static Generated.Pdb.LanguageTypeUI ConvertToDto(Language lang)
    {
        return lang switch
        {
            Language.DE => Generated.Pdb.LanguageTypeUI.DE,
            Language.EN => Generated.Pdb.LanguageTypeUI.EN,
            Language.FR => Generated.Pdb.LanguageTypeUI.FR,
            Language.IT => Generated.Pdb.LanguageTypeUI.IT,
            Language.SL => Generated.Pdb.LanguageTypeUI.SL,
            Language.CS => Generated.Pdb.LanguageTypeUI.CS,
            Language.PL => Generated.Pdb.LanguageTypeUI.PL,
            Language.SV => Generated.Pdb.LanguageTypeUI.SV,
            Language.ES => Generated.Pdb.LanguageTypeUI.ES,
            Language.HU => Generated.Pdb.LanguageTypeUI.HU,
            Language.FI => Generated.Pdb.LanguageTypeUI.FI,
            Language.DA => Generated.Pdb.LanguageTypeUI.DA,
            Language.NL => Generated.Pdb.LanguageTypeUI.NL,
            Language.RU => Generated.Pdb.LanguageTypeUI.RU,
            Language.SR => Generated.Pdb.LanguageTypeUI.SR,
            Language.HR => Generated.Pdb.LanguageTypeUI.HR,
            Language.SK => Generated.Pdb.LanguageTypeUI.SK,
            Language.Default => throw new InvalidOperationException("Cannot use 'Default' as parameter here!"),
            _ => throw new ModelApiDataException($"Language enum conversion not implemented for {lang}!"),
        };
    }

    /// <summary>
    ///     Converts a time frame
    /// </summary>
    /// <param name="timeFrame"></param>
    private static Generated.Pdb.TimeFrame ConvertToDto(Common.Api.Requests.TimeFrame timeFrame)
    {
        var startTime = ConvertToDto(timeFrame.StartDay, timeFrame.StartTotalMinutes);
        var stopTime = ConvertToDto(timeFrame.EndDay, timeFrame.EndTotalMinutes);

        return new Generated.Pdb.TimeFrame
        {
            Id = GetNewModelId(),
            StartTime = startTime,
            StopTime = stopTime,
        };
    }

    /// <summary>
    ///     Converts a point of time
    /// </summary>
    /// <param name="weekDay"></param>
    /// <param name="totalMinutes"></param>
    /// <returns></returns>
    private static Generated.Pdb.PointOfTime ConvertToDto(DayOfWeek weekDay, int totalMinutes)
    {
        // The inverse of the parse in BuildTimeScheduleValue. Example: 390 minutes gives Hour 6
        // and Min 30, and 1440 gives Hour 24 and Min 0.
        var dto = new Generated.Pdb.PointOfTime {Id = GetNewModelId(), Hour = totalMinutes / 60, Min = totalMinutes % 60};
        dto.WDay = weekDay switch
        {
            DayOfWeek.Friday    => Generated.Pdb.Weekdays.Friday,
            DayOfWeek.Monday    => Generated.Pdb.Weekdays.Monday,
            DayOfWeek.Saturday  => Generated.Pdb.Weekdays.Saturday,
            DayOfWeek.Sunday    => Generated.Pdb.Weekdays.Sunday,
            DayOfWeek.Thursday  => Generated.Pdb.Weekdays.Thursday,
            DayOfWeek.Tuesday   => Generated.Pdb.Weekdays.Tuesday,
            DayOfWeek.Wednesday => Generated.Pdb.Weekdays.Wednesday,
            _                   => throw new ArgumentOutOfRangeException(nameof(weekDay)),
        };

        return dto;
    }

    /// <summary>
    ///     Converts a business object to a data object.
    /// </summary>
    private static User ConvertToBo(Generated.Pdb.LicenseFileData interpretedLicenseFile)
    {
        var permission = ConvertToBo(interpretedLicenseFile.LicenseRole);
        DateTime? credentialsExpiryDate = null;
        // Unlike ConvertDateTimeString, this parse uses the current culture. An unparsable expiry
        // date means the credentials do not expire.
        if (!string.IsNullOrWhiteSpace(interpretedLicenseFile.ExpiryDate)
         && DateTime.TryParse(interpretedLicenseFile.ExpiryDate, out var parsedExpiryDate))
        {
            credentialsExpiryDate = parsedExpiryDate;
        }

        // The license role is passed as both the first and the third permission, with Customer in
        // the middle.
        return new User(permission, Permission.Customer, permission)
        {
            CredentialsExpiryDate = credentialsExpiryDate,
            FullName = interpretedLicenseFile.UserFullName,
            Company = interpretedLicenseFile.UserCompany,
            Occupation = interpretedLicenseFile.UserOccupation,
            UserId = interpretedLicenseFile.UserId,
        };
    }

    /// <summary>
    ///     Converts a business object to a data object.
    /// </summary>
    private Error ConvertToBo(Generated.Pdb.Error errorDto)
    {
        if (errorDto == null)
        {
            return null;
        }

        // An unknown group or severity is logged and mapped to Undefined; the error entry is still
        // built.
        if (!errorDto.ErrorKey.ErrorGroup.TryMapEnum(ErrorGroup.Undefined, out var group))
        {
            Logger.Error($"[{nameof(ConvertToBo)}] Failed to map error group enum! Value: {errorDto.ErrorKey.ErrorGroup}");
        }

        var errorKey = new ErrorEntryKey
        {
            Id = errorDto.ErrorKey.ErrorId,
            Group = group,
            Path = errorDto.ErrorKey.ErrorOrigin,
        };

        if (!errorDto.ErrorSeverity.TryMapEnum(Severity.Undefined, out var severity))
        {
            Logger.Error($"[{nameof(ConvertToBo)}] Failed to map error severity enum! Value: {errorDto.ErrorSeverity}");
        }

        // Same UTC-seconds conversion as the history entries. BuildErrorLogEntry converts this
        // value to local time.
        var timeStamp = DateTimeEx.DateTimeFromUtcSeconds(errorDto.TimeStamp);

        return new Error(errorKey, severity, timeStamp, errorDto.IsSolved, errorDto.IsAcknowledged);
    }

    /// <summary>
    ///     Converts the <see cref="Generated.Pdb.ErrorEvent" /> into log event flags.
    /// </summary>
    /// <param name="errorEvent">The current error event.</param>
    /// <returns>The representative flags.</returns>
    private static ErrorLogEventFlags ConvertToBo(Generated.Pdb.ErrorEvent errorEvent)
    {
        // An unknown event gives None instead of throwing, so such entries stay in the log without
        // flags.
        return errorEvent switch
        {
            Generated.Pdb.ErrorEvent.Acknowledged => ErrorLogEventFlags.Acknowledged,
            Generated.Pdb.ErrorEvent.Gone => ErrorLogEventFlags.Gone,
            Generated.Pdb.ErrorEvent.Occurred => ErrorLogEventFlags.Occurred,
            _ => ErrorLogEventFlags.None,
        };
    }

    /// <summary>
    ///     Must not be called for <see cref="LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn" />.
    /// </summary>
    private IBaseModel BuildLicenseFilePayload(LoginCredentials credentials)
    {
        // The cast throws InvalidCastException for credentials whose class does not derive from
        // LicenseCredentialsBase.
        string license = ((LicenseCredentialsBase) credentials).LicenseFileContent.ToPlainString();

        byte[] licenseFileBytes = Encoding.UTF8.GetBytes(license);

        string licenseFileBase64Data = Convert.ToBase64String(licenseFileBytes);

        // Try to acquire additional info.
        string licenseFileName = "license";
        string absoluteFileName = string.Empty;
        string relativeFileName = string.Empty;
        string fileExtension = ".lic";
        // FileSize is the decoded byte count, not the length of the Base64 text.
        uint numberOfBytes = Convert.ToUInt32(licenseFileBytes.Length);

        if (credentials is LicenseFileCredentials licenseFileCredentials)
        {
            // GetExtension keeps the leading dot, for example ".lic", which matches the default
            // suffix. If path parsing fails, the defaults stay in place.
            try
            {
                absoluteFileName = licenseFileCredentials.LicenseFilePath;
                licenseFileName = Path.GetFileNameWithoutExtension(absoluteFileName);
                fileExtension = Path.GetExtension(absoluteFileName);
            }
            catch (Exception e)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ToChangeUserRequestPayload)}] Failed to extract license file info.", e);
            }
        }

        var licenseFileDto = new Generated.Pdb.File
        {
            Id = GetNewModelId(),
            FileContent = licenseFileBase64Data,
            FileContentFormat = Generated.Pdb.FileContentFormat.Base64,
            FileInfo = new Generated.Pdb.FileInfo
            {
                AbsoluteFilePath = absoluteFileName,
                Id = GetNewModelId(),
                FileName = licenseFileName,
                RelativeFilePath = relativeFileName,
                FileSuffix = fileExtension,
                FileSize = numberOfBytes,
            },
        };

        return licenseFileDto;
    }

    private static Permission ConvertToBo(Generated.Pdb.UserRole userRole)
    {
        return userRole switch
        {
            Generated.Pdb.UserRole.Customer => Permission.Customer,
            Generated.Pdb.UserRole.Expert => Permission.Expert,
            Generated.Pdb.UserRole.Service => Permission.Service,
            Generated.Pdb.UserRole.Developer => Permission.Developer,
            _ => throw new ModelApiDataException($"User role enum conversion not implemented for {userRole}!"),
        };
    }

    private static Generated.Pdb.UserRole ConvertToDto(Permission permission)
    {
        return permission switch
        {
            Permission.Customer => Generated.Pdb.UserRole.Customer,
            Permission.Expert => Generated.Pdb.UserRole.Expert,
            Permission.Service => Generated.Pdb.UserRole.Service,
            Permission.Developer => Generated.Pdb.UserRole.Developer,
            _ => throw new ModelApiDataException($"User role enum conversion not implemented for {permission}!"),
        };
    }

    /// <summary>
    ///     Must only be called for <see cref="LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn" />.
    /// </summary>
    private static IBaseModel BuildChangeUserRolePayload(LoginCredentials credentials)
    {
        if (credentials.Type != LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn)
        {
            throw new InvalidOperationException($"Cannot call this method with credentials of type '{credentials.Type}'!");
        }

        // The cast throws InvalidCastException for ChangePermission credentials of any other
        // class. Only the four roles listed in ConvertToDto are accepted.
        var userRole = ConvertToDto(((ChangePermissionAlreadyLoggedInCredentials) credentials).RequestedPermission);

        var changePermissionModel = new Generated.Pdb.UserRoleDto
        {
            Id = GetNewModelId(),
            UserRole = userRole,
        };

        return changePermissionModel;
    }

    #endregion Private methods

    #region Fields

    /// <summary>
    /// Instance state used during parsing. Parsing is therefore not reentrant: two parses running
    /// at once on one converter would share this flag.
    /// </summary>
    private bool _isParsingComponentWithForcableValues;

    #endregion Fields
}
