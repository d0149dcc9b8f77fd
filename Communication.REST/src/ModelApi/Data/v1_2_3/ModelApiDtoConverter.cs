/*
 * Translates between the generated protocol 1.2.3 DTOs and the application's business objects, and
 * turns a UI template JSON into components, menu trees, value descriptors and initial values.
 * ParseUiStructureJson is the central entry point. It deserializes the template and builds
 * descriptors per component, recording each dynamic value ID against its full name. It then parses
 * initial values, resolves the facility ID and captions, and only at the end publishes the ID map
 * in ProtocolValueIdToNameMapping. ToValueProperties, ToBaseModel and GetDynamicValueIds look
 * names up in that map, so they need a successful parse first.
 * _isParsingComponentWithForcableValues is instance state shared between hardware parsing and the
 * manual-value descriptor builders.
 */
#nullable enable

using System.Collections.Generic;
using System.Data;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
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
using Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Version = System.Version;
using Communication.REST.State;
using Communication.REST.Utils;
using Communication.REST.Utils.Json;
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NJsonSchema.Validation.FormatValidators;
using MandatoryValueException = Communication.REST.Exceptions.MandatoryValueException;
using ModelApiDataException = Communication.REST.Exceptions.ModelApiDataException;
using TemplateParserException = Communication.REST.Exceptions.TemplateParserException;
using Pdb = Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb;
using UiTemplate = Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure;
using File = Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb.File;
using FileInfo = Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb.FileInfo;
using Error = Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb.Error;
using FileExportMetaData = Communication.REST.ModelApi.Data.Shared.Dto.FileExportMetaData;
using Language = Communication.Common.Data.Language;
using ErrorGroup = Communication.Common.Api.Requests.Errors.ErrorGroup;

namespace Communication.REST.ModelApi.Data.v1_2_3
{
    /// <summary>
    /// Class for converting the Messages DTOs from and to BOs and for extracting information from these DTOs.
    /// </summary>
    internal partial class ModelApiDtoConverter : AbstractTemplateParser, IModelApiDtoConverter, IProtocolValueIdExchange
    {
        #region Constants

        /// <summary>
        /// Suffixes matched with EndsWith against the IDs of customer-data descriptors in
        /// UpdateCustomerProperties. For example, an ID ending in "LastName" goes to
        /// CustomerLastName. The suffixes are distinct enough that "FirstName" never matches an ID
        /// ending in "LastName".
        /// </summary>
        private const string USER_DATA_PROPERTY_USER_FIRST_NAME_SUFFIX = "FirstName";
        private const string USER_DATA_PROPERTY_USER_LAST_NAME_SUFFIX = "LastName";
        private const string USER_DATA_PROPERTY_USER_STREET_SUFFIX = "Street";
        private const string USER_DATA_PROPERTY_USER_POSTAL_CODE_SUFFIX = "PostalCode";
        private const string USER_DATA_PROPERTY_USER_POSTAL_CITY_SUFFIX = "City";
        private const string USER_DATA_PROPERTY_USER_CUSTOMER_ID_SUFFIX = "CustomerId";

        #endregion

        #region Version

        /// <summary>
        /// Major, minor and build parts of the protocol version this converter handles; they are
        /// combined into a Version and passed to the base parser constructor.
        /// </summary>
        private const int VERSION_MAJOR = 1;
        private const int VERSION_MINOR = 2;
        private const int VERSION_BUILD = 3;
        /// <summary>
        /// The same version written with underscores, matching the "v1_2_3" segment used in the
        /// namespace and in the schema resource name.
        /// </summary>
        private const string VERSION_STR = "1_2_3";

        #endregion

        /// <summary>
        /// Version reported by the connected side; BuildPointArrayValueDescriptor compares it with
        /// ModelApiDtoConverterDefs.CHANGED_HEATING_CURVE_PARAMS_VERSION to choose which flow
        /// temperature value IDs a heating curve refers to.
        /// </summary>
        private readonly Version _requestedVersion;

        /// <summary>
        ///     Creates a new instance of <see cref="ModelApiDtoConverter" />
        /// </summary>
        /// <param name="context"></param>
        /// <param name="requestedVersion">The value in ValuesResponse.ProtocolVersion</param>
        public ModelApiDtoConverter(Context context, Version requestedVersion) : base(context, new Version(VERSION_MAJOR, VERSION_MINOR, VERSION_BUILD), UI_TEMPLATE_SCHEMA_RESOURCE, Array.Empty<IFormatValidator>())
        {
            // A null version is rejected at construction, so the version comparison in
            // BuildPointArrayValueDescriptor never has to handle null.
            _requestedVersion = requestedVersion ?? throw new ArgumentNullException(nameof(requestedVersion));
        }

        /// <summary>
        /// Embedded JSON schema resource handed to the base constructor together with an empty set
        /// of format validators, so the schema is checked without any custom format rules.
        /// </summary>
        private const string UI_TEMPLATE_SCHEMA_RESOURCE = "Communication.REST.Resources.Schema.ui-templates-v1_2_3.schema.json";
        /// <summary>
        /// Value name suffix that marks a component's caption value; FindDescriptorInComponent
        /// prepends a dot, so the descriptor ID must end in ".componentName".
        /// </summary>
        private const string COMPONENT_CAPTION_VALUE_NAME = "componentName";
        /// <summary>
        /// Value name suffix of the facility ID in the system component, looked up as ".facilityID"
        /// by ProcessSystemComponentFacilityId.
        /// </summary>
        private const string FACILITY_ID_VALUE_NAME = "facilityID";

        /// <summary>
        /// Indicates the component value descriptor being parsed is part of a component having forcable values.
        /// In this case manual values are overridable and get an elevated write permission.
        /// </summary>
        private bool _isParsingComponentWithForcableValues;

        /// <summary>
        /// Matches IDs that begin with "System.", exactly one digit, and
        /// ".userInformationDataOperator". For example,
        /// "System.0.userInformationDataOperatorFirstName" matches, while
        /// "System.10.userInformationDataOperatorFirstName" does not, because two digits sit
        /// between the dots. The regex is unanchored at the end, so any suffix is allowed.
        /// </summary>
        [GeneratedRegex("^System\\.[0-9]\\.userInformationDataOperator")]
        private partial Regex UserDataPropertyRegex();

        /// <summary>
        /// Mapping of the dynamic value IDs of the protocol to the value names (full names).
        /// </summary>
        public BidirectionalMap<string, string> ProtocolValueIdToNameMapping { get; private set; } = new BidirectionalMap<string, string>();

        #region Public interface

        /// <inheritdoc cref="IModelApiDtoConverter.FromJson"/>
        public IBaseModel? FromJson(JObject json)
        {
            // A null JSON object fails fast here, before BaseModel.FromJson is asked to pick a
            // concrete model type.
            if (json == null) throw new ArgumentNullException(nameof(json));
            return BaseModel.FromJson(json);
        }

        /// <summary>
        /// Command codes are the enum's underlying integers, so a code is valid on the wire only
        /// while the ModelApiCommand numbering matches the protocol.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetCommandCode(ModelApiCommand command)
        {
            return (int) command;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModelApiCommand GetCommand(int commandCode)
        {
            // A plain cast performs no range check; an integer not defined in ModelApiCommand
            // still yields an enum value carrying that number.
            return (ModelApiCommand) commandCode;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModelApiEvent GetEvent(int eventCode, DateTime eventTimestamp, IReadOnlyList<IBaseModel> payload)
        {
            // The event code is cast without validation, like GetCommand, and the timestamp and
            // payload are passed through unchanged.
            return new ModelApiEvent((ModelApiEventCode) eventCode, eventTimestamp, payload);
        }

        /// <summary>
        /// Returns the dynamic value IDs for the provided value names. Names without a dynamic ID are skipped.
        /// </summary>
        public List<string> GetDynamicValueIds(IEnumerable<string> valueNames)
        {
            // The result keeps the order of the input names. Names without a known dynamic ID are
            // logged and dropped, so the list can be shorter than the input. A name given twice
            // yields its ID twice.
            var dynamicValueIds = new List<string>();
            // Reverse is the name-to-ID side of the map that ParseUiStructureJson filled with
            // dynamic ID to full name pairs. Before the first successful parse the map is empty,
            // and every name is then logged as missing.
            var reverseMapping = ProtocolValueIdToNameMapping.Reverse;

            foreach (var valueName in valueNames)
            {
                if (reverseMapping.TryGet(valueName, out var dynamicValueId))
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

        #region ToDto

        #region IModelApiDtoConverter.ToAcknowledgeErrorPayload

        /// <inheritdoc cref="IModelApiDtoConverter.ToAcknowledgeErrorPayload" />
        public IBaseModel? ToAcknowledgeErrorPayload(ErrorEntryKey errorKey)
        {
            // Each DTO receives a fresh GUID as its model Id. The group enum is cast by its
            // numeric value, so ErrorGroup and Pdb.ErrorGroup must keep the same numbering.
            var errorKeyDto = new ErrorKey
            {
                Id = GetNewModelId(),
                ErrorGroup = (Pdb.ErrorGroup) errorKey.Group,
                ErrorId = errorKey.Id,
                ErrorOrigin = errorKey.Path,
            };

            // The protocol acknowledges errors through a list, so the single key is wrapped in a
            // one-element ErrorKeyList.
            return new ErrorKeyList
            {
                Id = GetNewModelId(),
                ErrorKeys = new List<ErrorKey>
                {
                    errorKeyDto,
                },
            };
        }

        #endregion

        #region IModelApiDtoConverter.ToFilePayload

        /// <inheritdoc cref="IModelApiDtoConverter.ToFilePayload" />
        public IBaseModel ToFilePayload(byte[] fileBytes, string fileName)
        {
            // The content is Base64-encoded and FileSize is set by EncodeFileContentBytes. A null
            // fileName is replaced by an empty string, matching the empty path and suffix fields
            // the encoder already sets.
            var filePayload = EncodeFileContentBytes(fileBytes);
            filePayload.FileInfo.FileName = fileName ?? string.Empty;

            return filePayload;
        }

        #endregion

        #region IModelApiDtoConverter.GetBoilerType

        public BoilerType GetBoilerType(int productCode)
        {
            // Only integers defined in ProductCode are looked up. Any other integer, such as a
            // code from a newer device, maps to BoilerType.Unknown instead of throwing.
            if (Enum.IsDefined(typeof(ProductCode), productCode))
            {
                // The defined Unknown code is handled separately and is not passed on to the
                // product code lookup.
                if (productCode == (int) ProductCode.Unknown)
                    return BoilerType.Unknown;
                return BoilerTypeInfo.FromLtc5000ProductCode(productCode).BaseType;
            }

            return BoilerType.Unknown;
        }

        #endregion

        #region IModelApiDtoConverter.ToLanguageFileRequestPayload

        /// <inheritdoc cref="IModelApiDtoConverter.ToLanguageFileRequestPayload" />
        public IBaseModel ToLanguageFileRequestPayload(Language language)
        {
            // Fails for Language.Default or any unmapped language, as ConvertToDto(Language)
            // throws for these.
            var langDto = ConvertToDto(language);
            return new Pdb.Language
            {
                Id = GetNewModelId(),
                LanguageCode = langDto
            };
        }

        #endregion

        #region IModelApiDtoConverter.ToLanguageFile

        /// <inheritdoc cref="IModelApiDtoConverter.ToLanguageFile" />
        public IReadOnlyDictionary<TextId, string> ToLanguageFile(IBaseModel baseModel)
        {
            // Decoding goes from the File DTO's Base64 content to bytes and then to UTF-8 text,
            // which is parsed by the string overload below.
            var fileDto = baseModel.EnsureTypeAndNotNull<File>();
            var json = DecodeFileContent(fileDto);
            return ToLanguageFile(json);
        }

        /// <inheritdoc />
        public override IReadOnlyDictionary<TextId, string> ToLanguageFile(string languageFileJson)
        {
            // Constant prefix for log lines; nameof is resolved at compile time, so it is a true
            // const.
            const string logCaller = $"[{nameof(ModelApiDtoConverter)}.{nameof(ToLanguageFile)}]";

            var languageJObject = JObject.Parse(languageFileJson);
            // Translations must sit under a top-level "values" object. A file without it, or with
            // "values" that is not an object, is rejected.
            var valuesObject = languageJObject.Value<JObject>("values");
            if (valuesObject == null)
            {
                throw new ModelApiDataException("Failed to find JObject 'values' in the language file.");
            }

            // Properties are copied to a list once, so the loop works on a stable snapshot while
            // the dictionary is filled.
            var properties = valuesObject.Children<JProperty>().ToList();
            var dictionary = new Dictionary<TextId, string>(valuesObject.Count);
            for (var i = 0; i < properties.Count; i++)
            {
                var property = properties[i];
                if (property == null) continue;

                var id = new TextId(property.Name);
                var translation = property.Value.ToString();

                // An empty "{}" marker is turned into the "{componentIndex}" placeholder that
                // ParseComponentsInternal fills per component. For example, "Heating circuit {}"
                // becomes "Heating circuit {componentIndex}", which reads "Heating circuit 2" for
                // component index 2.
                if (translation.Contains("{}", StringComparison.Ordinal))
                {
                    translation = translation.Replace("{}", "{componentIndex}", StringComparison.Ordinal);
                }

                // TryAdd keeps the first translation for a key. A later entry whose name gives an
                // equal TextId is only logged as a duplicate, and the first one stays.
                if (dictionary.TryAdd(id, translation)) continue;
                Logger.Warn($"{logCaller} Duplicate key found. Key={property.Name}");
            }

            return dictionary;
        }

        #endregion

        #region ToChangeUserRequestPayload

        /// <inheritdoc />
        public IBaseModel ToChangeUserRequestPayload(LoginCredentials credentials)
        {
            // The null-conditional switch sends a null credentials object to the default branch,
            // so null and unsupported types both raise NotSupportedException.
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

        #endregion

        #region ToUser

        /// <inheritdoc cref="IModelApiDtoConverter.ToUser" />
        public User ToUser(IBaseModel baseModel)
        {
            // EnsureTypeAndNotNull guarantees a non-null LicenseFileData before the fields are
            // mapped into a User.
            return ConvertToBo(baseModel.EnsureTypeAndNotNull<LicenseFileData>());
        }

        /// <inheritdoc cref="IModelApiDtoConverter.GetLoginStatus" />
        public LoginFailureReason GetLoginStatus(IBaseModel baseModel)
        {
            var licenseFileData = baseModel.EnsureTypeAndNotNull<LicenseFileData>();

            // Maps the license check result to a login failure reason. Several device reasons
            // collapse into one client reason. A reason not listed raises ModelApiDataException
            // instead of being guessed.
            switch (licenseFileData.InvalidReason)
            {
                case LicenseInvalidReason.None:
                    // A None reason still counts as a failure when IsValid is false, so both
                    // fields must agree before login is considered successful.
                    return licenseFileData.IsValid ? LoginFailureReason.None : LoginFailureReason.InvalidLicense;
                case LicenseInvalidReason.InvalidLicenseContent:
                    return LoginFailureReason.InvalidLicenseContent;
                case LicenseInvalidReason.NotValidYet:
                    return LoginFailureReason.LicenseNotValidYet;
                case LicenseInvalidReason.Expired:
                    return LoginFailureReason.LicenseExpired;
                case LicenseInvalidReason.InvalidCertificate:
                    return LoginFailureReason.InvalidCertificate;
                case LicenseInvalidReason.NoRootCA:
                    return LoginFailureReason.NoRootCertificate;
                case LicenseInvalidReason.InvalidSignature:
                    return LoginFailureReason.InvalidSignature;
                // A USB problem and an internal error both surface as InternalError; there is no
                // separate USB reason on this side.
                case LicenseInvalidReason.Usb:
                case LicenseInvalidReason.InternalError:
                    return LoginFailureReason.InternalError;
                case LicenseInvalidReason.Empty:
                    // An empty license is reported the same way as a generally invalid one.
                    return LoginFailureReason.InvalidLicense;
                default:
                    throw new ModelApiDataException($"Mapping for '{licenseFileData.InvalidReason}' is not implemented!");
            }
        }

        #endregion

        #region ToValuesModelChanges

        /// <inheritdoc cref="IModelApiDtoConverter.ToBaseModel" />
        public IEnumerable<IBaseModel> ToBaseModel(IValue value)
        {
            // This method is an iterator, so the null check and every other step run only when
            // enumeration starts, not at the call. An unmapped value ID therefore surfaces as an
            // ArgumentException during enumeration.
            if (value == null) throw new ArgumentNullException(nameof(value));

            switch (value)
            {
                // Only time schedules and point arrays are sent as whole model objects; every
                // other value type is sent through ToValueProperties.
                case TimeScheduleValue timeScheduleValue:
                    // The list capacity is taken from the frame count so it never grows while the
                    // frames are added.
                    var timeScheduleValueDto = new UiTimeSchedule
                    {
                        Id = GetNewModelId(),
                        TimeFrames = new List<UiTimeFrame>(timeScheduleValue.Value.Count),
                    };

                    // Cast throws InvalidCastException if the schedule holds a frame type other
                    // than TimeFrame.
                    foreach (var timeFrame in timeScheduleValue.Value.Cast<TimeFrame>())
                    {
                        var timeFrameDto = ConvertToDto(timeFrame);
                        timeScheduleValueDto.TimeFrames.Add(timeFrameDto);
                    }

                    // FullName carries the business value ID and Id carries the protocol's dynamic
                    // ID from the template, so the receiver can match either.
                    yield return
                        new UiTimeScheduleValue
                        {
                            Editable = timeScheduleValue.IsEditable,
                            FullName = value.Id,
                            Id = GetDynamicValueId(value),
                            Type = "TimeScheduleValue",
                            Value = timeScheduleValueDto,
                        };
                    break;

                case PointArrayValue pointArrayValue:
                    // Each point becomes its own model object with a new GUID Id; the X and Y
                    // coordinates are copied unchanged.
                    var points =
                        pointArrayValue.Value
                            .Select(p => new UiPointValue
                            {
                                Id = GetNewModelId(),
                                X = p.X,
                                Y = p.Y,
                            })
                            .ToList();

                    // Axis settings that are null on the business value are sent as 0, because the
                    // DTO fields are not nullable.
                    yield return
                        new UiPointArrayValue
                        {
                            FullName = pointArrayValue.Id,
                            Id = GetDynamicValueId(pointArrayValue),
                            Value = new UiPointValues
                            {
                                Id = GetNewModelId(),
                                Points = points,
                            },
                            Type = "PointArrayValue",
                            Editable = pointArrayValue.IsEditable,
                            XAxisMin = pointArrayValue.XAxisMin ?? default,
                            XAxisMax = pointArrayValue.XAxisMax ?? default,
                            YAxisMin = pointArrayValue.YAxisMin ?? default,
                            YAxisMax = pointArrayValue.YAxisMax ?? default,
                            XAxisIncrement = pointArrayValue.XAxisIncrement ?? default,
                            YAxisIncrement = pointArrayValue.YAxisIncrement ?? default,
                            XAxisStepWidth = pointArrayValue.XAxisStepWidth ?? default,
                            YAxisStepWidth = pointArrayValue.YAxisStepWidth ?? default,
                            XMinValue = pointArrayValue.XMinValue ?? default,
                            XMaxValue = pointArrayValue.XMaxValue ?? default,
                            YMinValue = pointArrayValue.YMinValue ?? default,
                            YMaxValue = pointArrayValue.YMaxValue ?? default
                        };
                    break;

                default:
                    throw new NotSupportedException($"Method not implemented for value of type '{value.GetType().Name}'");
            }
        }

        /// <inheritdoc cref="IModelApiDtoConverter.ToValueProperties" />
        public IEnumerable<PropertyValue> ToValueProperties(IValue value)
        {
            // Unlike ToBaseModel, this method is not an iterator, so the null check and the
            // dynamic ID lookup run at the call.
            if (value == null) throw new ArgumentNullException(nameof(value));

            // The ID is resolved before the type switch. An unmapped value therefore fails with
            // ArgumentException even when its type is unsupported.
            var dynamicValueId = GetDynamicValueId(value);

            // A type switch takes the first matching case, so a more specific type must stay above
            // any type it derives from. This is why the target position, directional and manual
            // float cases come before the plain float case.
            switch (value)
            {
                case TargetPositionManualFloatValue targetPositionManualFloatValue:
                    // In manual mode the direction goes first, then the operation mode. The manual
                    // value is added only when the direction is Stop. For example, Manual plus
                    // Open sends ManualDirection=Open and OperationMode=Manual. Manual plus Stop
                    // sends those two plus ManualValue. Auto sends only OperationMode=Auto.
                    return
                        GetManualValueProperties(
                            dynamicValueId,
                            targetPositionManualFloatValue.Mode, targetPositionManualFloatValue.ManualValue,
                            () => new[] {GetDirectionPropertyValue(dynamicValueId, targetPositionManualFloatValue.ManualDirection)},
                            targetPositionManualFloatValue.ManualDirection == ManualValueDirectionMode.Stop // Send manual value only in stop position
                        );

                // A directional value never sends its manual value. In manual mode only
                // ManualDirection and OperationMode go out; in auto mode only OperationMode does.
                case DirectionalManualFloatValue directionalManualFloatValue:
                    return
                        GetManualValueProperties(
                            dynamicValueId,
                            directionalManualFloatValue.Mode, directionalManualFloatValue.ManualValue,
                            () => new[] {GetDirectionPropertyValue(dynamicValueId, directionalManualFloatValue.ManualDirection)},
                            false
                        );

                case ManualFloatValue manualFloatValue:
                    return GetManualValueProperties(dynamicValueId, manualFloatValue.Mode, manualFloatValue.ManualValue);

                // A limited float sends only its current value; its min and max reference values
                // are not part of the outgoing properties.
                case LimitedFloatValue limitedFloatValue:
                    return new[] {new PropertyValue(dynamicValueId, "Value", limitedFloatValue.Value)};

                case FloatValue floatValue:
                    return new[] {new PropertyValue(dynamicValueId, "Value", floatValue.Value)};

                case IntValue intValue:
                    return new[] {new PropertyValue(dynamicValueId, "Value", intValue.Value)};

                case UnsignedIntValue uintValue:
                    return new[] {new PropertyValue(dynamicValueId, "Value", uintValue.Value)};

                case BooleanValue boolValue:
                    return new[] {new PropertyValue(dynamicValueId, "Value", boolValue.Value)};

                // The digital value is a tuple whose Item1 is the boolean and Item2 the mode. Both
                // go through the same OperationMode/ManualValue logic as manual floats.
                case DigitalValue digitalValue:
                    return GetManualValueProperties(dynamicValueId, digitalValue.Value.Item2, digitalValue.Value.Item1);

                case TextValue textValue:
                    return new[] {new PropertyValue(dynamicValueId, "Value", textValue.Value)};

                case StringValue stringValue:
                    return new[] {new PropertyValue(dynamicValueId, "Value", stringValue.Value)};

                case ManualStringSelectionValue manualStringSelectionValue:
                    return GetManualValueProperties(dynamicValueId, manualStringSelectionValue.Mode, manualStringSelectionValue.ManualValue);

                case StringSelectionValue stringSelectionValue:
                    return new[] {new PropertyValue(dynamicValueId, "Value", stringSelectionValue.Value)};

                // The timestamp is converted to UTC and formatted with the round-trip "O" format,
                // so the string always carries the zero offset whatever the local time zone.
                case DateTimeValue dateTimeValue:
                    return new[]
                    {
                        new PropertyValue(dynamicValueId, "Value", dateTimeValue.Value.ToUniversalTime().ToString("O"))
                    };

                default:
                    throw new NotSupportedException($"Method not implemented for value of type '{value.GetType().Name}'");
            }
        }

        #region Iterator methods

        /// <summary>
        /// Auto yields just OperationMode=Auto. Manual yields OperationMode=Manual followed by
        /// ManualValue. The OperationMode integers come from the OperationMode enum. Any other mode
        /// throws InvalidOperationException, and because this is an iterator, that happens only
        /// while enumerating.
        /// </summary>
        private static IEnumerable<PropertyValue> GetManualValueProperties(string valueId, ValueMode mode, object manualValue)
        {
            switch (mode)
            {
                case ValueMode.Auto:
                    yield return new PropertyValue(valueId, "OperationMode", (int) OperationMode.Auto);
                    break;

                case ValueMode.Manual:
                    yield return new PropertyValue(valueId, "OperationMode", (int) OperationMode.Manual);
                    yield return new PropertyValue(valueId, "ManualValue", manualValue);
                    break;

                default:
                    throw new InvalidOperationException("Value mode not implemented!");
            }
        }

        /// <summary>
        /// The delegate for extra manual properties is called only in manual mode, and its
        /// properties come before the operation mode. When includeManualValue is false, the
        /// ManualValue entry from the basic overload is filtered out by name, so the property name
        /// here must match the one produced there.
        /// </summary>
        private static IEnumerable<PropertyValue> GetManualValueProperties(
            string valueId,
            ValueMode mode,
            object manualValue,
            System.Func<IEnumerable<PropertyValue>> additionalManualProperties,
            bool includeManualValue = true
        )
        {
            if (mode == ValueMode.Manual)
            {
                foreach (var prop in additionalManualProperties())
                {
                    yield return prop;
                }
            }

            foreach (var property in GetManualValueProperties(valueId, mode, manualValue))
            {
                if (!includeManualValue && property.PropertyName == "ManualValue") continue;

                yield return property;
            }
        }

        #endregion

        #region ToValuesModelChanges - helper methods

        /// <summary>
        /// Translates the business direction into the protocol's ValueDirectionState integer. An
        /// undefined enum value throws ArgumentOutOfRangeException instead of sending an arbitrary
        /// number.
        /// </summary>
        private static PropertyValue GetDirectionPropertyValue(string valueId, ManualValueDirectionMode manualDirection)
        {
            int manualDirectionDto;
            switch (manualDirection)
            {
                case ManualValueDirectionMode.Open: manualDirectionDto = (int) ValueDirectionState.Open; break;
                case ManualValueDirectionMode.Close: manualDirectionDto = (int) ValueDirectionState.Close; break;
                case ManualValueDirectionMode.Stop: manualDirectionDto = (int) ValueDirectionState.Stop; break;
                case ManualValueDirectionMode.UnknownOrNotSupported: manualDirectionDto = (int) ValueDirectionState.UnknownOrNotSupported; break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(manualDirection), manualDirection, $"{nameof(ManualValueDirectionMode)} {manualDirection} not implemented!");
            }

            return new PropertyValue(valueId, "ManualDirection", manualDirectionDto);
        }

        /// <summary>
        /// Returns a value ID (dynamic). Selected by 'values[x]._Id' from template.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="caller"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private string GetDynamicValueId(IValue value, [System.Runtime.CompilerServices.CallerMemberName] string? caller = null)
        {
            // Looks up the business ID in the name-to-ID side of the map. CallerMemberName fills
            // caller so the fatal log names the public method that needed the ID.
            if (!ProtocolValueIdToNameMapping.Reverse.TryGet(value.Id, out var dynamicValueId))
            {
                Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{caller}] Could not find dynamic ID for '{value.Id}'");
                throw new ArgumentException($"Could not find dynamic ID for '{value.Id}'");
            }

            return dynamicValueId;
        }

        #endregion

        #endregion

        #region ToGetErrorLogsPayload

        /// <inheritdoc cref="IModelApiDtoConverter.ToGetErrorLogsPayload" />
        public IBaseModel ToGetErrorLogsPayload(int start, int end)
        {
            // Convert.ToUInt32 throws OverflowException for a negative start or end, so callers
            // must pass non-negative bounds.
            return new ArrayRange
            {
                Id = GetNewModelId(),
                Begin = Convert.ToUInt32(start),
                End = Convert.ToUInt32(end),
            };
        }

        #endregion

        #region ParseErrorLogs

        /// <inheritdoc cref="AbstractTemplateParser.ParseErrorLogs(JObject)" />
        /// <exception cref="ArgumentNullException">If 'errorLogsJson' is null.</exception>
        /// <exception cref="ModelApiDataException">If an error occurred during parsing the error logs.</exception>
        public override List<ErrorLogEntry> ParseErrorLogs(JObject errorLogsJson)
        {
            // Reuses the generic JSON-to-model path. ToErrorLogs then requires the result to be an
            // ErrorHistory; the history size it reports is discarded here.
            var logErrorLogsMessage = FromJson(errorLogsJson);

            var errorLogsEnumerable = ToErrorLogs(logErrorLogsMessage, out _);
            // ToErrorLogs returns a List in every path shown, so the cast normally succeeds and
            // ToList only runs as a fallback.
            return errorLogsEnumerable as List<ErrorLogEntry> ?? errorLogsEnumerable.ToList();
        }

        #endregion

        #region ToErrorLogs

        /// <inheritdoc cref="IModelApiDtoConverter.ToErrorLogs" />
        public IReadOnlyCollection<ErrorLogEntry> ToErrorLogs(IBaseModel errorLogsPayload, out int historySize)
        {
            var errorHistory = errorLogsPayload.EnsureTypeAndNotNull<ErrorHistory>();
            // historySize is assigned before the empty check, so callers get the device's total
            // size even when this page holds no entries.
            historySize = Convert.ToInt32(errorHistory.ErrorHistorySize);

            // Both a missing and an empty entry list give an empty result instead of null.
            if (errorHistory.ErrorHistoryEntries == null || errorHistory.ErrorHistoryEntries.Count == 0) return new List<ErrorLogEntry>(0);

            var errorLogs = new List<ErrorLogEntry>(errorHistory.ErrorHistoryEntries.Count);

            foreach (var historyEntry in errorHistory.ErrorHistoryEntries)
            {
                // ConvertToBo returns null when the entry has no Error. The null-conditional on
                // ErrorDescription below handles the same case for the text.
                var error = ConvertToBo(historyEntry.Error);
                // The entry's timestamp is read as UTC seconds and converted to a DateTime; no
                // further time zone conversion is applied here.
                var timeStamp = historyEntry.TimeStamp.DateTimeFromUtcSeconds();
                var errorLogEventFlags = ConvertToBo(historyEntry.ErrorEvent);

                var errorText = TextIdTokenizer.Parse(historyEntry.Error?.ErrorDescription);

                errorLogs.Add(new ErrorLogEntry(error, timeStamp, errorLogEventFlags, errorText));
            }

            return errorLogs;
        }

        #endregion

        #region ToSystemConfiguration

        /// <inheritdoc cref="IModelApiDtoConverter.ToSystemConfiguration" />
        public ISystemConfiguration ToSystemConfiguration(IBaseModel configPayload)
        {
            // The file content is Base64-decoded into raw bytes, and the device's file name is
            // kept as OriginalFileName for the configuration object.
            var file = configPayload.EnsureTypeAndNotNull<File>();

            return new IbnZipConfiguration(DecodeFileContentBytes(file))
            {
                OriginalFileName = file?.FileInfo?.FileName
            };
        }

        #endregion

        #region ParseExportMetaData

        public override FileExportMetaData ParseExportMetaData(JObject metaDataJson)
        {
            var baseModel = FromJson(metaDataJson);

            // Only a Pdb.FileExportMetaData model is accepted. Other model types are rejected with
            // their runtime type in the message.
            if (baseModel is not Pdb.FileExportMetaData fileExportMetaData)
            {
                throw new ArgumentException($"Cannot convert object of type '{baseModel.GetType()}'!");
            }

            // An export timestamp that is missing or cannot be parsed falls back to the Unix
            // epoch, so ExportTimestamp is never null.
            var data = new FileExportMetaData
            {
                ExportTimestamp = ConvertDateTimeString(fileExportMetaData.ExportTimeStamp) ?? DateTime.UnixEpoch,
                JobNumber = fileExportMetaData.JobNumber,
                Customer = ConvertToBo(fileExportMetaData.CustomerData),
                FacilityId = fileExportMetaData.FacilityId,
                BelsaviaId = fileExportMetaData.BelsaviaId,
            };

            // Reached only for models that are Pdb.FileExportMetaData. When the same model is also
            // LiveDataLogMetaData, a trend-specific object is returned, built on top of the common
            // data.
            if (baseModel is LiveDataLogMetaData liveDataLogMetaData)
            {
                // StartTimestamp falls back to the Unix epoch like the export time, while
                // StopTimestamp stays null when missing. HasConfigurationChanged only tests
                // whether a ConfigChanged entry is present, not what it contains.
                return new TrendFileExportMetaData(data)
                {
                    FormatVersion = liveDataLogMetaData.Version,
                    TimestampType = ConvertTimestampType(liveDataLogMetaData.LogEntryTimestampType),
                    StartTimestamp = ConvertDateTimeString(liveDataLogMetaData.StartTimeStamp) ?? DateTime.UnixEpoch,
                    StopTimestamp = ConvertDateTimeString(liveDataLogMetaData.StopTimeStamp),
                    IsBackup = liveDataLogMetaData.Backup,
                    KeyMappings = ConvertKeyMappings(liveDataLogMetaData.KeyMapping),

                    HasConfigurationChanged = liveDataLogMetaData.BackupReason?.ConfigChanged != null,
                    ErrorLogEntry = BuildErrorLogEntry(liveDataLogMetaData.BackupReason?.CriticalErrorOccurred),
                    FormatVersionChange = BuildDataFormatVersionChange(liveDataLogMetaData.BackupReason?.VersionChanged)
                };
            }

            return data;
        }

        /// <summary>
        /// The flags always include ErrorOccurred, with Acknowledged and ErrorGone added from the
        /// error's own state. For example, an acknowledged but unsolved error gives
        /// ErrorOccurred|Acknowledged. The timestamp is converted to local time here, unlike
        /// ToErrorLogs, which passes it through unconverted.
        /// </summary>
        private ErrorLogEntry? BuildErrorLogEntry(Error? errorDto)
        {
            if (errorDto == null) return null;

            var error = ConvertToBo(errorDto);
            var eventFlags = ErrorLogEventFlags.ErrorOccurred;
            if (error.IsAcknowledged) eventFlags |= ErrorLogEventFlags.Acknowledged;
            if (error.IsSolved) eventFlags |= ErrorLogEventFlags.ErrorGone;

            var errorText = TextIdTokenizer.Parse(errorDto.ErrorDescription);

            return new ErrorLogEntry(error, error.TimeStamp.ToLocalTime(), eventFlags, errorText);
        }

        /// <summary>
        /// A missing version change entry gives null; otherwise the old and new format versions are
        /// copied unchanged.
        /// </summary>
        private static DataFormatVersionChange? BuildDataFormatVersionChange(VersionChange? versionChanged)
        {
            if (versionChanged == null) return null;

            return new DataFormatVersionChange(versionChanged.OldVersion, versionChanged.NewVersion);
        }

        /// <summary>
        /// Only the customer ID is taken over. It is parsed as an invariant-culture integer, so
        /// "00123" gives 123. A value like "12a" or an empty one leaves CustomerNumber unset
        /// instead of failing.
        /// </summary>
        private static CustomerInformation? ConvertToBo(CustomerData? customerData)
        {
            if (customerData == null) return null;

            var result = new CustomerInformation();
            if (long.TryParse(customerData.CustomerId ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ci))
            {
                result.CustomerNumber = ci;
            }

            return result;
        }

        private static TrendDataEntryTimestampType ConvertTimestampType(string? timestampType)
        {
            // "UnixMs" is matched case-insensitively. Null and every other text, including typos,
            // fall back to ISO 8601.
            if (timestampType?.ToLowerInvariant() == "unixms") return TrendDataEntryTimestampType.UnixMs;
            return TrendDataEntryTimestampType.Iso8601;
        }

        private static DateTime? ConvertDateTimeString(string? dateTimeString)
        {
            // Null, empty or whitespace gives null. Otherwise the text is parsed with invariant
            // culture, and a parse failure also gives null instead of throwing.
            if (string.IsNullOrWhiteSpace(dateTimeString)) return null;

            if (DateTime.TryParse(dateTimeString, CultureInfo.InvariantCulture, out var result)) return result;
            return null;
        }

        private static IReadOnlyDictionary<int, string> ConvertKeyMappings(ICollection<LiveDataLogKeyMappingItem?>? keyMapping)
        {
            // A missing mapping gives an empty dictionary. ToDictionary throws if two items share
            // a key.
            if (keyMapping == null) return new Dictionary<int, string>(0);
            return keyMapping
                .ToDictionary(x => x.Key, x => x.Value);
        }

        #endregion

        #region UpdateCustomerProperties

        public void UpdateCustomerProperties(ValueReferencesCache valueReferences, UiStructure uiStructure)
        {
            // With a null cache or structure nothing is changed, so previously cached customer
            // references stay in place.
            if (valueReferences == null || uiStructure == null) return;

            // Materialized once because the six lookups below each walk the list.
            var userDataValues = GetCustomerDataProperties(uiStructure).ToList();
            // With no customer-data descriptors in the new structure, all six references are
            // cleared so none point into an earlier structure.
            if (userDataValues.Count == 0)
            {
                valueReferences.CustomerFirstName = null;
                valueReferences.CustomerLastName = null;
                valueReferences.CustomerAddressStreet = null;
                valueReferences.CustomerAddressPostalCode = null;
                valueReferences.CustomerAddressCity = null;
                valueReferences.CustomerId = null;
                return;
            }

            // Each reference takes the first descriptor whose ID ends with its suffix; a suffix
            // without a match sets that reference to null.
            valueReferences.CustomerFirstName = userDataValues.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_FIRST_NAME_SUFFIX));
            valueReferences.CustomerLastName = userDataValues.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_LAST_NAME_SUFFIX));
            valueReferences.CustomerAddressStreet = userDataValues.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_STREET_SUFFIX));
            valueReferences.CustomerAddressPostalCode = userDataValues.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_POSTAL_CODE_SUFFIX));
            valueReferences.CustomerAddressCity = userDataValues.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_POSTAL_CITY_SUFFIX));
            valueReferences.CustomerId = userDataValues.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_CUSTOMER_ID_SUFFIX));
        }

        #endregion

        #endregion

        #endregion

        #region UI template parsing

        /// <inheritdoc />
        public override UiStructure ParseUiStructureJson(JObject uiStructure, DateTime valuesTimestamp, IReadOnlyDictionary<TextId, string> languageFile)
        {
            // Only a null object is rejected here. An empty object fails later through
            // deserialization or the empty-components check.
            if (uiStructure == null) throw new ArgumentException("Provided UI template was null or empty!");

            UiTemplate.Twin_Visu? twin;
            try
            {
                // Deserialization errors are wrapped in TemplateParserException, while the
                // parser's own TemplateParserException is rethrown unchanged, so callers see one
                // exception type for a bad template.
                twin = uiStructure.ToObject<UiTemplate.Twin_Visu>();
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

            // The capacity is only a sizing hint: the facility value count, else the hardware
            // value count, else 0.
            var idToNameMapping = new BidirectionalMap<string, string>(twin.FacilityValues?.Values?.Count ?? twin.FacilityHardwareValues?.Values?.Count ?? 0);

            // Builds all normal components and fills idToNameMapping with their dynamic IDs. It
            // also returns the first System component and its descriptors, which the facility ID
            // lookup below needs.
            var components = ParseComponents(twin.FacilityConfiguration, idToNameMapping, out var systemComponent, out var systemComponentValueDescriptors, out var componentsSummary);
            var initialValues = ParseInitialValues(twin.FacilityValues, valuesTimestamp, out var valuesSummary);

            // A template without a resolvable facility ID is rejected as a whole.
            // ProcessSystemComponentFacilityId throws for an unexpected facility ID type, and a
            // false result is turned into an exception here.
            if (!TryProcessSystemComponent(systemComponent, systemComponentValueDescriptors, initialValues, out var facilityId))
            {
                const string message = "[ModelApiDtoConverter.ParseUiStructureJson] Failed to process the system component.";
                Logger.Fatal(message);
                throw new TemplateParserException(message);
            }

            IReadOnlyList<Component>? hardwareComponents = null;
            IReadOnlyDictionary<string, IValue>? hardwareInitialValues = null;
            string? hardwareValuesSummary = null;
            string? hardwareComponentsSummary = null;
            // Hardware components are parsed only when both the hardware configuration and the
            // hardware values are present. Their descriptors use the forcable-value settings and
            // share the same ID map.
            if (twin.FacilityHardwareConfiguration != null && twin.FacilityHardwareValues != null)
            {
                hardwareComponents = ParseHardwareComponents(twin.FacilityHardwareConfiguration, idToNameMapping, out hardwareComponentsSummary);
                hardwareInitialValues = ParseInitialValues(twin.FacilityHardwareValues, valuesTimestamp, out hardwareValuesSummary);
            }

            // Missing hardware sections become empty collections so the caption update and value
            // merge below need no null checks.
            hardwareComponents ??= Array.Empty<Component>();
            hardwareInitialValues ??= new Dictionary<string, IValue>(0);

            // Captions are resolved only now because a component's caption can come from its
            // initial TextValue, which exists only after the values are parsed.
            UpdateComponentCaptions(components, initialValues, languageFile);
            UpdateComponentCaptions(hardwareComponents, hardwareInitialValues, languageFile);

            // A template that produced no components is a fatal parse failure.
            if (components == null || components.Count == 0)
            {
                const string message = "Parsing the UI templated failed! Result was null or empty.";
                Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] {message}");
                throw new TemplateParserException(message);
            }

            // The hash covers only the two configuration sections, not the values. Value changes
            // therefore keep the same hash, while any change in structure changes it.
            var hashUtil = new HashUtil();
            hashUtil.Digest(uiStructure["FacilityConfiguration"]);
            hashUtil.Digest(uiStructure["FacilityHardwareConfiguration"]);
            var configurationHash = hashUtil.GetHash();

            var parserSummary = new StringBuilder();
            parserSummary.AppendLine();
            parserSummary.AppendLine("---------------------------------------------------------");
            parserSummary.AppendLine("Configuration Hash: " + configurationHash);
            parserSummary.AppendLine("FacilityValues:").Append(valuesSummary);
            parserSummary.AppendLine("FacilityConfiguration:").Append(componentsSummary);
            parserSummary.AppendLine("FacilityHardwareValues:").Append(hardwareValuesSummary);
            parserSummary.AppendLine("FacilityHardwareConfiguration:").Append(hardwareComponentsSummary);
            parserSummary.AppendLine("---------------------------------------------------------");
            Logger.Debug($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] UI template parser summary:{parserSummary}");

            // Normal and hardware values are merged into one list; keys are unique within each
            // dictionary but are not checked across the two.
            var allValues = new List<IValue>(initialValues.Count + hardwareInitialValues.Count);
            allValues.AddRange(initialValues.Values);
            allValues.AddRange(hardwareInitialValues.Values);

            var result = new UiStructure(facilityId, components, hardwareComponents, configurationHash, allValues, valuesTimestamp);
            // The new map replaces ProtocolValueIdToNameMapping only after every step above has
            // succeeded. A parse that throws leaves the previous mapping in effect for outgoing
            // conversions.
            idToNameMapping.TrimExcess();
            ProtocolValueIdToNameMapping = idToNameMapping;
            return result;
        }

        /// <inheritdoc cref="IModelApiDtoConverter.ParseValueUpdates" />
        public IEnumerable<IValue> ParseValueUpdates(IEnumerable<ModelChangesMessage.ModelChange> modelChanges)
        {
            // A null sequence yields nothing. Because this is an iterator, parsing happens lazily
            // as the caller enumerates.
            if (modelChanges == null) yield break;

            foreach (var modelChange in modelChanges)
            {
                // Each change's model must be a BaseModel; it is turned back into JSON so it can
                // be read with the same ValueItem shape as the template's initial values.
                var json = modelChange.Model.EnsureTypeAndNotNull<BaseModel>().ToJObject();
                IValue? value;
                try
                {
                    var valueItem = json.ToObject<UiTemplate.ValueItem>();
                    if (valueItem == null)
                    {
                        Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseValueUpdates)}] DTO was null. JSON:\n{json.ToString(Formatting.Indented)}");
                        continue;
                    }

                    // The change's own timestamp becomes the value's timestamp. Ignored and
                    // unsupported types give null and are skipped below.
                    value = ParseUiValueItem(valueItem, modelChange.Timestamp);
                }
                catch (Exception e)
                {
                    value = null;
                    Logger.Error("[ModelApiDtoConverter.ParseValueUpdates] Failed to parse value update.", e);
                }

                if (value != null) yield return value;
            }
        }

        /// <summary>
        /// Parses every facility value, counting outcomes for the summary. For example, 10 items
        /// with 1 ignored, 1 missing a mandatory field and 1 duplicate ID give "8/10" parsed, 1
        /// duplicate and 1 mandatory violation. Seven values end up in the dictionary.
        /// </summary>
        private IReadOnlyDictionary<string, IValue> ParseInitialValues(UiTemplate.FacilityValues facilityValues, DateTime valueTimestamp, out string summary)
        {
            var values = new Dictionary<string, IValue>();
            values.EnsureCapacity(facilityValues.Values.Count);

            var parsedValuesCounter = 0;
            var mandatoryValueViolationCounter = 0;
            var parserExceptionCounter = 0;
            var otherExceptionCounter = 0;
            var duplicateValueIdCounter = 0;

            foreach (var valueItem in facilityValues.Values)
            {
                try
                {
                    // Returns null for ignored or unsupported types; those are neither counted as
                    // parsed nor as failures.
                    var value = ParseUiValueItem(valueItem, valueTimestamp);
                    if (value == null) continue;

                    parsedValuesCounter++;
                    // A duplicate ID is counted and logged but does not replace the value stored
                    // first.
                    if (values.ContainsKey(value.Id))
                    {
                        Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Found duplicate value ID: {value.Id}");
                        duplicateValueIdCounter++;
                    }
                    else
                    {
                        values.Add(value.Id, value);
                    }
                }
                catch (MandatoryValueException e)
                {
                    mandatoryValueViolationCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Mandatory value missing: {e.Message} \nJSON: {valueItem.ToIndentedJson()}", e);
                }
                catch (TemplateParserException e)
                {
                    parserExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Failed to parse value: {e.Message} \nJSON: {valueItem.ToIndentedJson()}", e);
                }
                catch (Exception e)
                {
                    otherExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] An exception occurred during parsing: {e.Message}\nJSON: {valueItem.ToIndentedJson()}", e);
                }
            }

            summary = GetParseInitialValuesSummary(facilityValues.Values.Count, parsedValuesCounter, mandatoryValueViolationCounter, duplicateValueIdCounter, parserExceptionCounter, otherExceptionCounter);
            return values;
        }

        private IValue? ParseUiValueItem(UiTemplate.ValueItem facilityValue, DateTime timestamp)
        {
            // Types that ModelApiDtoConverterDefs marks as ignored are skipped before the switch,
            // so they never reach the unknown-type exception.
            if (ModelApiDtoConverterDefs.IsIgnoredValueType(facilityValue.Type)) return null;

            switch (facilityValue.Type)
            {
                case "NumberValue": return BuildFloatValue(facilityValue, timestamp);
                case "TextValue": return BuildTextValue(facilityValue, timestamp);
                case "StringValue": return BuildStringValue(facilityValue, timestamp);
                case "StringListValue": return BuildStringListValue(facilityValue, timestamp);
                case "ManualStringListValue": return BuildManualStringListValue(facilityValue, timestamp);
                case "BooleanValue": return BuildBoolValue(facilityValue, timestamp);
                case "TimeScheduleValue": return BuildTimeScheduleValue(facilityValue, timestamp);
                case "ManualBoolValue": return BuildManualBoolValue(facilityValue, timestamp);
                case "ManualNumberParameter": return BuildManualNumberValue(facilityValue, timestamp);
                case "TimestampValue": return BuildDateTimeValue(facilityValue, timestamp);
                case "LimitedNumberValue": return BuildLimitedFloatValue(facilityValue, timestamp);
                case "DirectionalManualNumberParameter": return BuildDirectionalManualNumberValue(facilityValue, timestamp);
                case "TargetPositionManualNumberParameter": return BuildTargetPositionManualNumberValue(facilityValue, timestamp);
                case "IntValue": return BuildIntValue(facilityValue, timestamp);
                case "UIntValue": return BuildUnsignedIntValue(facilityValue, timestamp);
                case "PointArrayValue": return BuildPointArrayValue(facilityValue, timestamp);

                // These known types are recognised but not represented as values; they return null
                // instead of failing like unknown types do.
                case "IpV4AddressValue":
                case "PointOfTimeValue":
                case "RelationValue":
                case "RelationArrayValue":
                case "ManualDirectionalBoolValue":
                    return null;

                default:
                    // An unknown type string throws; ParseInitialValues counts it as a parser
                    // exception, and ParseValueUpdates logs and skips it.
                    throw new TemplateParserException($"Facility value type '{facilityValue.Type}' not known/implemented!");
            }
        }

        private IReadOnlyList<Component> ParseComponents(
            UiTemplate.FacilityConfiguration facilityConfiguration,
            BidirectionalMap<string, string> idToNameMapping,
            out UiTemplate.Component? systemComponent,
            out IReadOnlyList<IValueDescriptor>? systemComponentValueDescriptors,
            out string summary)
        {
            // Resets the shared flag so normal components never get the forcable-value permissions
            // meant for hardware components.
            _isParsingComponentWithForcableValues = false;
            return ParseComponentsInternal(facilityConfiguration, idToNameMapping, out systemComponent, out systemComponentValueDescriptors, out summary);
        }

        private IReadOnlyList<Component> ParseHardwareComponents(UiTemplate.FacilityConfiguration hardwareFacilityConfiguration, BidirectionalMap<string, string> idToNameMapping, out string summary)
        {
            try
            {
                // The flag is read by the manual-value descriptor builders. The finally block
                // clears it even when parsing throws, so a failed hardware parse cannot leave
                // later descriptors marked as forcable.
                _isParsingComponentWithForcableValues = true;
                return ParseComponentsInternal(hardwareFacilityConfiguration, idToNameMapping, out _, out _, out summary);
            }
            finally
            {
                _isParsingComponentWithForcableValues = false;
            }
        }

        private IReadOnlyList<Component> ParseComponentsInternal(
            UiTemplate.FacilityConfiguration facilityConfiguration,
            BidirectionalMap<string, string> idToNameMapping,
            out UiTemplate.Component? systemComponent,
            out IReadOnlyList<IValueDescriptor>? systemComponentValueDescriptors,
            out string summary)
        {
            var duplicateValueIdCounter = 0;
            var parserExceptionCounter = 0;
            var mandatoryValueViolationCounter = 0;
            var otherExceptionCounter = 0;
            var valueMetadataCounter = 0;
            var parsedValueMetadataCounter = 0;

            // Stays null when no component maps to ComponentType.System; TryProcessSystemComponent
            // then reports the failure.
            systemComponent = null;
            systemComponentValueDescriptors = null;

            var components = new List<Component>(facilityConfiguration.Components.Count);
            foreach (var parsedComponent in facilityConfiguration.Components)
            {
                // Per-component placeholder values for text IDs. For component index 2,
                // "{componentIndex}" is replaced by "2", which completes the "{}" markers that
                // ToLanguageFile rewrote.
                var textIdPlaceholderValues = new Dictionary<string, string>
                {
                    { "{componentIndex}", $"{parsedComponent.ComponentIndex}" }
                };
                // Keyed by descriptor ID (the value's full name); menus later resolve their value
                // references through this dictionary.
                var valueDescriptorDict = new Dictionary<string, IValueDescriptor>(parsedComponent.ValuesMetadata.Count);

                // Failures inside a component are counted there and added to the totals, so one
                // bad value does not drop the component.
                var valueDescriptors = BuildValueDescriptors(parsedComponent, textIdPlaceholderValues, idToNameMapping, out var componentMandatoryCounter, out var componentParserCounter, out var componentOtherCounter);
                mandatoryValueViolationCounter += componentMandatoryCounter;
                parserExceptionCounter += componentParserCounter;
                valueMetadataCounter += parsedComponent.ValuesMetadata.Count;
                otherExceptionCounter += componentOtherCounter;

                foreach (var valueDescriptor in valueDescriptors)
                {
                    if (valueDescriptor == null) continue;

                    parsedValueMetadataCounter++;
                    // Within a component the first descriptor with a given ID wins the dictionary
                    // slot, and later ones are counted as duplicates.
                    if (!valueDescriptorDict.TryAdd(valueDescriptor.Id, valueDescriptor))
                    {
                        duplicateValueIdCounter++;
                        Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseComponents)}] Failed to add value '{valueDescriptor.Id}' to dictionary. Duplicate ID detected.");
                    }
                }

                // BuildComponent can raise the mandatory-violation count when the caption is
                // missing, hence the ref parameter.
                var component = BuildComponent(parsedComponent, valueDescriptors, ref mandatoryValueViolationCounter);
                // Only the first System component is remembered; a later one is built normally but
                // is not used for the facility ID.
                if (component.Type == ComponentType.System && systemComponent == null)
                {
                    systemComponent = parsedComponent;
                    systemComponentValueDescriptors = valueDescriptors;
                }

                // Menus are built after the descriptors because menu entries refer to values
                // through idToNameMapping and valueDescriptorDict.
                BuildComponentMenus(component, parsedComponent, valueDescriptorDict, idToNameMapping, textIdPlaceholderValues);
                BuildComponentDeveloperMenu(component, valueDescriptorDict.Values);

                // Trims spare capacity once the component's value tree and placeholders are
                // complete.
                component.Values.TrimExcess();
                textIdPlaceholderValues.TrimExcess();
                components.Add(component);
            }

            summary = GetParseComponentsSummary(
                facilityConfiguration.Components.Count,
                components.Count,
                mandatoryValueViolationCounter,
                valueMetadataCounter,
                parsedValueMetadataCounter,
                duplicateValueIdCounter,
                parserExceptionCounter,
                otherExceptionCounter);
            return components;
        }

        private Component BuildComponent(UiTemplate.Component parsedComponent, IReadOnlyList<IValueDescriptor> availableValues, ref int mandatoryExceptionCounter)
        {
            // Unknown type strings give ComponentType.Unknown instead of throwing, so such a
            // component is still built.
            var componentType = MapComponentType(parsedComponent);

            var captionValueDescriptor = FindDescriptorInComponent(COMPONENT_CAPTION_VALUE_NAME, availableValues);
            // A missing caption is tolerated only for the System component. Other components log
            // the violation and count it, but are still built without a caption.
            if (captionValueDescriptor == null && componentType != ComponentType.System)
            {
                Logger.Error("[ModelApiDtoConverter.BuildComponent] Mandatory 'componentName' not found!");
                mandatoryExceptionCounter++;
            }

            // The status value's name depends on the component type and comes from
            // ModelApiDtoConverterDefs; a missing status descriptor leaves it null.
            var statusValueDescriptor = FindDescriptorInComponent(ModelApiDtoConverterDefs.GetStatusValueName(parsedComponent.Type), availableValues);

            var component = new Component(parsedComponent._Id, componentType, parsedComponent.ComponentIndex, statusValueDescriptor, captionValueDescriptor);
            // Components are themselves descriptors: category Menu, read permission from the
            // template (a missing value uses the enum default), never writable and never
            // overridable.
            var writableComponent = (IValueDescriptorWritable) component;
            writableComponent.ValueCategory = ValueCategory.Menu;
            writableComponent.ReadPermission = ConvertPermission(parsedComponent.ReadPermission.GetValueOrDefault());
            writableComponent.WritePermission = Permission.Nobody;
            writableComponent.IsOverridable = false;

            return component;
        }

        private ComponentType MapComponentType(UiTemplate.Component parsedComponent)
        {
            try
            {
                // Several template names share a business type, for example BufferTank and
                // BufferTankSystem, or MaterialFeed and FeedSystem. EmvTest and
                // SafetyModeManagement map to Unknown on purpose.
                switch (parsedComponent.Type)
                {
                    case "System": return ComponentType.System;
                    case "HeatingCircuit": return ComponentType.HeatingCircuit;
                    case "Boiler": return ComponentType.Boiler;
                    case "SecondaryBoiler": return ComponentType.SecondaryBoiler;
                    case "DHW": return ComponentType.DomesticHotWater;
                    case "BufferTank": return ComponentType.BufferTank;
                    case "BufferTankSystem": return ComponentType.BufferTank;
                    case "BufferTankSystemDual": return ComponentType.BufferTankDual;
                    case "Solar": return ComponentType.Solar;
                    case "SolarCircuit": return ComponentType.SolarCircuit;
                    case "Cascade": return ComponentType.Cascade;
                    case "DifferenceControl": return ComponentType.DifferenceControl;
                    case "CirculationPump": return ComponentType.CirculationPump;
                    case "FeedSystem": return ComponentType.FeedSystem;
                    case "NetworkPump": return ComponentType.NetworkPump;
                    case "AnalogModule": return ComponentType.AnalogModule;
                    case "CoreModule": return ComponentType.CoreModule;
                    case "DigitalModule": return ComponentType.DigitalModule;
                    case "HeatingCircuitModule": return ComponentType.HeatingCircuitModule;
                    case "HydraulicModule": return ComponentType.HydraulicModule;
                    case "PelletModule": return ComponentType.PelletModule;
                    case "ReturnFlowMixingValveModule": return ComponentType.ReturnFlowMixingValveModule;
                    case "RoomControlModule": return ComponentType.RoomControlModule;
                    case "ThermostatController": return ComponentType.ThermostatController;
                    case "EmvTest": return ComponentType.Unknown;
                    case "SafetyModeManagement": return ComponentType.Unknown;
                    case "EES": return ComponentType.Ees;
                    case "AutonomousConsumer": return ComponentType.AutonomousConsumer;
                    case "MaterialFeed": return ComponentType.FeedSystem;
                    case "MaterialStorage": return ComponentType.MaterialStorage;
                    case "Display": return ComponentType.Display;
                    case "RoomDisplay": return ComponentType.RoomDisplay;
                    case "SystemSeparation": return ComponentType.SystemSeparation;
                    default:
                        // The exception is caught in this same method, so an unmapped type only
                        // logs a warning and gives Unknown.
                        throw new ArgumentOutOfRangeException(nameof(parsedComponent), $"Component type mapping for '{parsedComponent.Type}' is not implemented.");
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildComponent)}] {e.Message}");
                return ComponentType.Unknown;
            }
        }

        private static void UpdateComponentCaptions(IReadOnlyList<Component> components, IReadOnlyDictionary<string, IValue> initialValues, IReadOnlyDictionary<TextId, string> languageFile)
        {
            // Resolves each component's caption and then prefixes its values' fully qualified
            // captions with the component name.
            foreach (var component in components)
            {
                // Only a TextValueDescriptor caption is changed here; other caption descriptor
                // types keep whatever caption the component already has.
                if (component.CaptionValueDescriptor is TextValueDescriptor captionValueDescriptor)
                {
                    var captionTextId = captionValueDescriptor.DefaultTextId;
                    // A DefaultTextId on the initial value takes precedence over the descriptor's.
                    // If no text ID is left at all, the value's literal text becomes a constant
                    // caption. For example, "Workshop" with no text ID gives
                    // ConstantTextId("Workshop").
                    if (initialValues.TryGetValue(captionValueDescriptor.Id, out var initialValue) && initialValue is TextValue captionValue)
                    {
                        if (captionValue.DefaultTextId != null && !Equals(captionTextId, captionValue.DefaultTextId))
                        {
                            captionTextId = captionValue.DefaultTextId;
                        }

                        if (captionTextId == null && !string.IsNullOrWhiteSpace(captionValue.Value))
                        {
                            captionTextId = new ConstantTextId(captionValue.Value, true, true);
                        }
                    }

                    ((IValueDescriptorWritable) component).CaptionTextId = captionTextId;
                }

                // Resolves against the language file without a fallback resolver; a blank result
                // skips the prefixing below.
                var componentName = component.CaptionTextId?.ResolveText(languageFile, (System.Func<ITextId, string>?) null);
                if (!string.IsNullOrWhiteSpace(componentName))
                {
                    // Uses TypeCounter, not the template's component index, to number the prefix.
                    UpdateValueDescriptorFullQualifiedTextIds(component.GetAllValueDescriptors(), componentName, component.TypeCounter);
                }
            }
        }

        private static void UpdateValueDescriptorFullQualifiedTextIds(IEnumerable<IValueDescriptor> componentValues, string componentName, int componentIndex)
        {
            // Blank names and negative indexes are skipped, so no prefix is built from missing
            // data.
            if (string.IsNullOrWhiteSpace(componentName) || componentIndex < 0) return;

            // Index 0 gives "Boiler: " and index 2 gives "Boiler 2: ". The prefix is a constant
            // text, so it is never translated again.
            var prefixTextId = new ConstantTextId(componentIndex > 0 ? $"{componentName} {componentIndex}: " : componentName + ": ", false, false);

            foreach (var valueDescriptor in componentValues)
            {
                var fullQualifiedTextId = valueDescriptor.FullQualifiedCaptionTextId;
                // Descriptors without a fully qualified caption get no prefix and stay unchanged.
                if (fullQualifiedTextId == null) continue;

                // The prefix and the original text are joined into one composite, so the resolved
                // caption reads like "Boiler 2: Flow temperature".
                var compositeTextId = new CompositeTextId(new ITextId[] {prefixTextId, fullQualifiedTextId});
                ((IValueDescriptorWritable) valueDescriptor).FullQualifiedCaptionTextId = compositeTextId;
            }
        }

        private IReadOnlyList<IValueDescriptor> BuildValueDescriptors(
            UiTemplate.Component parsedComponent,
            IReadOnlyDictionary<string, string> placeholderValues,
            BidirectionalMap<string, string> idToNameMapping,
            out int mandatoryValueExceptionCounter,
            out int templateParserExceptionCounter,
            out int otherExceptionCounter)
        {
            // The counters start at zero for each component; ParseComponentsInternal adds them to
            // the template totals.
            mandatoryValueExceptionCounter = 0;
            templateParserExceptionCounter = 0;
            otherExceptionCounter = 0;

            var valueDescriptors = new List<IValueDescriptor>();
            foreach (var parsedValue in parsedComponent.ValuesMetadata)
            {
                try
                {
                    // Ignored types are skipped before the mandatory checks, so they are neither
                    // validated nor counted as failures.
                    if (ModelApiDtoConverterDefs.IsIgnoredValueType(parsedValue.Type)) continue;

                    // Three fields are mandatory. "_Id" is the protocol's dynamic ID, "Name" is
                    // the fallback caption, and "FullName" becomes the descriptor ID. A blank one
                    // raises MandatoryValueException, which is counted below.
                    var dynamicValueId = GrabStringValue(parsedValue.AdditionalProperties, "_Id", true);
                    var name = GrabStringValue(parsedValue.AdditionalProperties, "Name", true)?.Trim();
                    var fullName = parsedValue.FullName?.Trim();

                    if (string.IsNullOrWhiteSpace(dynamicValueId)) throw new MandatoryValueException("Mandatory field '_Id' was null or empty!");
                    if (string.IsNullOrWhiteSpace(name)) throw new MandatoryValueException("Mandatory field 'Name' was null or empty!");
                    if (string.IsNullOrWhiteSpace(fullName)) throw new MandatoryValueException("Mandatory field 'FullName' was null or empty!");

                    // The trimmed full name is the business ID for both the descriptor and the
                    // value built from the initial values, which is how the two are matched.
                    var valueId = fullName;
                    IValueDescriptor? valueDescriptor;
                    switch (parsedValue.Type)
                    {
                        // Number and limited number share one builder. The three manual number
                        // kinds share another, so they get the same min/max handling.
                        case "NumberValue": valueDescriptor = BuildFloatValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "LimitedNumberValue": valueDescriptor = BuildFloatValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "TextValue": valueDescriptor = BuildTextValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "StringValue": valueDescriptor = BuildStringValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "StringListValue": valueDescriptor = BuildStringSelectionValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "ManualStringListValue": valueDescriptor = BuildManualStringSelectionValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "BooleanValue": valueDescriptor = BuildBooleanValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "TimeScheduleValue": valueDescriptor = BuildTimeScheduleValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "ManualBoolValue": valueDescriptor = BuildManualBooleanValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "ManualNumberParameter": valueDescriptor = BuildManualNumberParameterDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "TimestampValue": valueDescriptor = BuildDateTimeDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "DirectionalManualNumberParameter": valueDescriptor = BuildManualNumberParameterDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "TargetPositionManualNumberParameter": valueDescriptor = BuildManualNumberParameterDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "IntValue": valueDescriptor = BuildIntValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        case "UIntValue": valueDescriptor = BuildUnsignedIntValueDescriptor(valueId, parsedValue, placeholderValues); break;
                        // A point array descriptor needs the parsed component, because its heating
                        // curve references are built from the component's type and index.
                        case "PointArrayValue": valueDescriptor = BuildPointArrayValueDescriptor(valueId, parsedValue, placeholderValues, parsedComponent); break;

                        // Known but unsupported types give null and are logged below as a failed
                        // parse instead of throwing.
                        case "IpV4AddressValue":
                        case "PointOfTimeValue":
                        case "RelationValue":
                        case "RelationArrayValue":
                        case "ManualDirectionalBoolValue":
                            valueDescriptor = null;
                            break;

                        default:
                            throw new TemplateParserException($"Parsing of ValueMetadataType '{parsedValue.Type}' not known/implemented!");
                    }

                    // A null descriptor is also what BuildPointArrayValueDescriptor returns for
                    // non-heating-curve formats; such values are logged and left out of the map.
                    if (valueDescriptor == null)
                    {
                        Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value metadata.\nJSON: {parsedValue.ToIndentedJson()}");
                        continue;
                    }

                    // Registers dynamic ID to full name. A conflict throws
                    // TemplateParserException, which the catch in this same loop counts, so a
                    // duplicate drops only that value, not the whole template.
                    if (!idToNameMapping.Add(dynamicValueId, valueId))
                    {
                        var message = $"Duplicate ID! '{valueId}': '{dynamicValueId}'";
                        Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] {message}");
                        throw new TemplateParserException(message);
                    }

                    valueDescriptors.Add(valueDescriptor);
                }
                catch (MandatoryValueException e)
                {
                    mandatoryValueExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value of type '{parsedValue.Type}': {e.Message}\nJSON: {parsedValue.ToIndentedJson()}", e);
                }
                catch (TemplateParserException e)
                {
                    templateParserExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value of type '{parsedValue.Type}': {e.Message}\nJSON: {parsedValue.ToIndentedJson()}", e);
                }
                catch (Exception e)
                {
                    otherExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value of type '{parsedValue.Type}': {e.Message}", e);
                }
            }

            return valueDescriptors;
        }

        private void BuildComponentMenus(
            Component component,
            UiTemplate.Component parsedComponent,
            Dictionary<string, IValueDescriptor> valueDescriptorDict,
            BidirectionalMap<string, string> idToNameMapping,
            Dictionary<string, string> textIdPlaceholderValuesForComponent)
        {
            // A component without a menu gets only the tree nodes added elsewhere, such as the
            // developer menu.
            if (parsedComponent.ComponentMenu == null) return;

            // "Submenus" is optional. A missing entry gives no nodes, while an entry that is not a
            // JSON array throws TemplateParserException.
            var submenus = GrabSubmenus(parsedComponent.ComponentMenu.AdditionalProperties, "Submenus", false);
            foreach (var submenu in submenus ?? Enumerable.Empty<UiTemplate.Submenu>())
            {
                // Nodes of unsupported menu types come back null and are skipped.
                var treeNode = BuildTreeNode(submenu, valueDescriptorDict, idToNameMapping, textIdPlaceholderValuesForComponent);
                if (treeNode != null)
                {
                    component.Values.AddChild(treeNode);
                }
            }
        }

        private TreeNode<IValueDescriptor>? BuildTreeNode(
            UiTemplate.Submenu parsedSubmenu,
            IReadOnlyDictionary<string, IValueDescriptor> valueDescriptors,
            BidirectionalMap<string, string> idToNameMapping,
            IReadOnlyDictionary<string, string> placeholderValues)
        {
            // Only plain submenus become nodes; any other menu type is logged and dropped together
            // with its whole subtree.
            if (parsedSubmenu.Type != UiTemplate.SubmenuType.Submenu)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] Unsupported menu type '{parsedSubmenu.Type}'");
                return null;
            }

            // The menu node is a StringValueDescriptor whose ID is the menu's "_Id". It is
            // read-only (Nobody can write) and readable by the menu's own permission, which
            // defaults to Permission.None.
            var menuId = GrabStringValue(parsedSubmenu.AdditionalProperties, "_Id", true);
            var readPermission = ParseMenuReadPermission(parsedSubmenu.AdditionalProperties, Permission.None);
            var captionTextId = GrabTextId(parsedSubmenu.AdditionalProperties, "TextId", false, placeholderValues);
            // A missing caption becomes the literal text "null" instead of failing, so the menu
            // stays visible and the gap is noticeable.
            if (captionTextId == null)
            {
                Logger.Warn("[ModelApiDtoConverter.BuildTreeNode] 'TextId' for menu was null or empty.");
                captionTextId = new ConstantTextId("null", true, true);
            }

            var menuDescriptor = new StringValueDescriptor(menuId);
            var writableMenuDescriptor = (IValueDescriptorWritable) menuDescriptor;
            writableMenuDescriptor.ValueCategory = ValueCategory.Menu;
            writableMenuDescriptor.ReadPermission = readPermission;
            writableMenuDescriptor.WritePermission = Permission.Nobody;
            writableMenuDescriptor.CaptionTextId = TextIdTokenizer.GetCorrectedTextId(captionTextId, "text-");

            var treeNode = new TreeNode<IValueDescriptor>(menuDescriptor);

            var valueRefMenus = GrabValueRefMenus(parsedSubmenu.AdditionalProperties, "Values", false);
            foreach (var valueRefMenu in valueRefMenus ?? Enumerable.Empty<UiTemplate.ValueRefMenu>())
            {
                // Value references are resolved in two steps: dynamic ID to full name through the
                // template-wide map, then full name to descriptor through this component's
                // dictionary. References to IDs not in the map, for example ignored types, are
                // skipped silently.
                if (!idToNameMapping.Forward.TryGet(valueRefMenu.ValueRef, out var valueId)) continue;

                // A reference that is in the map but not in this component's dictionary, such as a
                // value of another component, is logged and skipped.
                if (!valueDescriptors.TryGetValue(valueId, out var valueDescriptor))
                {
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] Could not find value with id {valueId}.");
                    continue;
                }

                treeNode.AddChild(new TreeNode<IValueDescriptor>(valueDescriptor));
            }

            // Submenus nest to any depth through recursion; each level follows the same rules as
            // the top level.
            var submenus = GrabSubmenus(parsedSubmenu.AdditionalProperties, "Submenus", false);
            foreach (var submenu in submenus ?? Enumerable.Empty<UiTemplate.Submenu>())
            {
                var childNode = BuildTreeNode(submenu, valueDescriptors, idToNameMapping, placeholderValues);
                if (childNode != null)
                {
                    treeNode.AddChild(childNode);
                }
            }

            return treeNode;
        }

        /// <summary>
        /// Accepts the permission either as an already-typed enum or as a string. Anything else, or
        /// any conversion error, is logged and gives the default.
        /// </summary>
        private Permission ParseMenuReadPermission(IDictionary<string, object>? parsedProperties, Permission defaultValue)
        {
            try
            {
                if (parsedProperties == null || !parsedProperties.TryGetValue("ReadPermission", out var rawPermission))
                {
                    return defaultValue;
                }

                switch (rawPermission)
                {
                    case UiTemplate.ReadPermission readPermission:
                        return ConvertPermission(readPermission);

                    case string permissionString:
                        // The string is wrapped in a JObject so the enum's JSON conversion
                        // applies, the same one used during template deserialization.
                        var permissionJson = new JObject(new JProperty("ReadPermission", permissionString));
                        return ConvertPermission(permissionJson["ReadPermission"]!.ToObject<UiTemplate.ReadPermission>());
                }

                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseMenuReadPermission)}] Failed to parse permission '{rawPermission}' (type: {rawPermission?.GetType().Name})");
            }
            catch (Exception e)
            {
                Logger.Error("[ModelApiDtoConverter.ParseMenuReadPermission] Failed to parse permission.", e);
            }

            return defaultValue;
        }

        private bool TryProcessSystemComponent(
            UiTemplate.Component? systemComponent,
            IReadOnlyList<IValueDescriptor>? systemComponentValueDescriptors,
            IReadOnlyDictionary<string, IValue> initialValues,
            out string? facilityId)
        {
            // Both the system component and its descriptors must exist. A template without a
            // System component makes ParseUiStructureJson throw.
            if (systemComponent == null || systemComponentValueDescriptors == null)
            {
                Logger.Fatal("[ModelApiDtoConverter.TryProcessSystemComponent] System component or it's value descriptors was null.");
                facilityId = null;
                return false;
            }

            // Returns false when the facility ID descriptor or its initial value is missing, and
            // throws for an unexpected value type.
            return ProcessSystemComponentFacilityId(systemComponentValueDescriptors, initialValues, out facilityId);
        }

        private bool ProcessSystemComponentFacilityId(IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, IReadOnlyDictionary<string, IValue> initialValues, out string? facilityId)
        {
            facilityId = null;

            // The descriptor is found by the ".facilityID" suffix among the system component's
            // descriptors, and its ID is then looked up in the parsed initial values.
            var facilityIdDescriptor = FindDescriptorInComponent(FACILITY_ID_VALUE_NAME, systemComponentValueDescriptors);
            if (facilityIdDescriptor == null)
            {
                Logger.Error("[ModelApiDtoConverter.TryProcessSystemComponent] No facility ID value definition found.");
                return false;
            }

            if (!initialValues.TryGetValue(facilityIdDescriptor.Id, out var facilityIdValue))
            {
                Logger.Error("[ModelApiDtoConverter.TryProcessSystemComponent] No facility ID value found.");
                return false;
            }

            // String, signed and unsigned integer values are accepted. Integers are formatted with
            // invariant culture, so 4711 becomes "4711" without group separators.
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

                // Any other value type is treated as a broken template and throws instead of
                // returning false.
                default:
                    var message = "Facility ID value was of unexpected type: " + facilityIdValue.GetType().Name;
                    Logger.Fatal(message);
                    throw new TemplateParserException(message);
            }

            return true;
        }

        private static IValueDescriptor? FindDescriptorInComponent(string nameSuffix, IEnumerable<IValueDescriptor>? componentDescriptors)
        {
            if (componentDescriptors == null) return null;

            // The leading dot makes the match cover a whole name segment: "componentName" matches
            // "Boiler.1.componentName" but not "Boiler.1.xcomponentName". The first match in the
            // sequence wins.
            var suffix = "." + nameSuffix;
            return componentDescriptors.FirstOrDefault(x => x.Id.EndsWith(suffix));
        }

        #endregion

        #region Value builders

        private IValue BuildFloatValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            // Every value builder starts here: the trimmed FullName becomes the ID, Editable is
            // mandatory, and IsValid is the inverse of the optional IsInvalid flag.
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);
            var properties = facilityValueItem.AdditionalProperties;

            var value = GrabDoubleValue(properties, "Value", true).Unpack();

            var floatValue = new FloatValue(id, timestamp, value, isEditable, FloatType.Default);
            floatValue.IsValid = isValid;
            return floatValue;
        }

        private IValue BuildLimitedFloatValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);
            var properties = facilityValueItem.AdditionalProperties;

            var value = GrabDoubleValue(properties, "Value", true).Unpack();
            // The min and max references are mandatory only for editable values; a read-only
            // limited number may omit them.
            var minRefValue = GrabDoubleValue(properties, "MinRefValue", isEditable);
            var maxRefValue = GrabDoubleValue(properties, "MaxRefValue", isEditable);

            var limitedFloatValue = new LimitedFloatValue(id, timestamp, value, isEditable, minRefValue, maxRefValue);
            limitedFloatValue.IsValid = isValid;
            return limitedFloatValue;
        }

        private static IValue BuildTextValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);
            var properties = facilityValueItem.AdditionalProperties;

            var value = GrabStringValue(properties, "Value", true);
            // The optional default text ID is normalised with the "text-" prefix, the same prefix
            // the descriptor builders use, so both sides refer to the same language key.
            var defaultTextId = GrabTextId(properties, "DefaultValue", false);
            if (defaultTextId != null)
            {
                defaultTextId = TextIdTokenizer.GetCorrectedTextId(defaultTextId, "text-");
            }

            var textValue = new TextValue(id, timestamp, value, isEditable, defaultTextId);
            textValue.IsValid = isValid;
            return textValue;
        }

        private static IValue BuildStringValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);

            var value = GrabStringValue(facilityValueItem.AdditionalProperties, "Value", true);

            var stringValue = new StringValue(id, timestamp, value, isEditable);
            stringValue.IsValid = isValid;
            return stringValue;
        }

        private static IValue BuildBoolValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);

            var value = GrabBoolValue(facilityValueItem.AdditionalProperties, "Value", true).Unpack();

            var booleanValue = new BooleanValue(id, timestamp, value, isEditable);
            booleanValue.IsValid = isValid;
            return booleanValue;
        }

        private static IValue BuildManualBoolValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);
            var properties = facilityValueItem.AdditionalProperties;

            // The operation mode decides which single field is read: 0 reads "Value" as auto and 1
            // reads "ManualValue" as manual. Any other number throws TemplateParserException.
            var operationMode = GrabIntValue(properties, "OperationMode", true).Unpack();
            bool value;
            ValueMode mode;
            if (operationMode == 0)
            {
                value = GrabBoolValue(properties, "Value", true).Unpack();
                mode = ValueMode.Auto;
            }
            else if (operationMode == 1)
            {
                value = GrabBoolValue(properties, "ManualValue", true).Unpack();
                mode = ValueMode.Manual;
            }
            else
            {
                throw new TemplateParserException($"Unknown operation mode integer '{operationMode}'");
            }

            var digitalValue = new DigitalValue(id, timestamp, value, mode, isEditable);
            digitalValue.IsValid = isValid;
            return digitalValue;
        }

        private IValue BuildManualNumberValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);
            var properties = facilityValueItem.AdditionalProperties;

            // Unlike the manual bool, both the automatic and the manual value are mandatory here
            // whatever the mode.
            var value = GrabDoubleValue(properties, "Value", true).Unpack();
            var manualValue = GrabDoubleValue(properties, "ManualValue", true).Unpack();
            var operationMode = GrabIntValue(properties, "OperationMode", true).Unpack();

            ValueMode mode;
            switch (operationMode)
            {
                case 0: mode = ValueMode.Auto; break;
                case 1: mode = ValueMode.Manual; break;
                default:
                    throw new TemplateParserException($"Unknown operation mode integer '{operationMode}'");
            }

            var manualFloatValue = new ManualFloatValue(id, timestamp, value, manualValue, mode, isEditable);
            manualFloatValue.IsValid = isValid;
            return manualFloatValue;
        }

        private IValue BuildDirectionalManualNumberValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            // The directional value is the manual number plus a direction. The base is parsed
            // first, so all of its mandatory fields are checked too.
            var manualFloatValue = (ManualFloatValue) BuildManualNumberValue(facilityValueItem, timestamp);
            var manualDirectionInt = GrabIntValue(facilityValueItem.AdditionalProperties, "ManualDirection", true).Unpack();

            ManualValueDirectionMode manualDirection;
            // Direction integers 0 to 3 are Open, Close, Stop and UnknownOrNotSupported;
            // GetDirectionPropertyValue maps them back when sending.
            switch (manualDirectionInt)
            {
                case 0: manualDirection = ManualValueDirectionMode.Open; break;
                case 1: manualDirection = ManualValueDirectionMode.Close; break;
                case 2: manualDirection = ManualValueDirectionMode.Stop; break;
                case 3: manualDirection = ManualValueDirectionMode.UnknownOrNotSupported; break;
                default:
                    throw new TemplateParserException($"Unknown manual direction mode integer '{manualDirectionInt}'");
            }

            var directionalValue = new DirectionalManualFloatValue(manualFloatValue, manualDirection);
            // The wrapper gets the validity of the wrapped value, because the flag was set only on
            // the base object.
            directionalValue.IsValid = manualFloatValue.IsValid;
            return directionalValue;
        }

        private IValue BuildTargetPositionManualNumberValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            var directionalValue = (DirectionalManualFloatValue) BuildDirectionalManualNumberValue(facilityValueItem, timestamp);
            // The target-reached flag is optional and counts as false when missing.
            var isTargetPositionReached = GrabBoolValue(facilityValueItem.AdditionalProperties, "IsTargetPositionReached", false);

            var targetPositionValue = new TargetPositionManualFloatValue(directionalValue, isTargetPositionReached.GetValueOrDefault());
            targetPositionValue.IsValid = directionalValue.IsValid;
            return targetPositionValue;
        }

        private static IValue BuildIntValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);

            // Integers are read as long and stored as Int64 so any template integer fits without
            // truncation.
            var value = GrabLongValue(facilityValueItem.AdditionalProperties, "Value", true).Unpack();

            var intValue = new IntValue(id, timestamp, value, isEditable, IntType.Int64);
            intValue.IsValid = isValid;
            return intValue;
        }

        private static IValue BuildUnsignedIntValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);

            // Unsigned integers are read as ulong and stored as UInt64.
            var value = GrabUnsignedLongValue(facilityValueItem.AdditionalProperties, "Value", true).Unpack();

            var unsignedIntValue = new UnsignedIntValue(id, timestamp, value, isEditable, UIntType.UInt64);
            unsignedIntValue.IsValid = isValid;
            return unsignedIntValue;
        }

        private static IValue BuildPointArrayValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);

            UiPointArrayValue? pointArrayDto;
            try
            {
                // The whole item is written back to JSON and read again as UiPointArrayValue, the
                // same DTO type that ToBaseModel sends. Axis settings therefore come from the same
                // field names in both directions.
                pointArrayDto = JsonConvert.DeserializeObject<UiPointArrayValue>(facilityValueItem.ToIndentedJson());
                if (pointArrayDto == null)
                {
                    throw new JsonSerializationException("Failed to deserialize point array value.");
                }
            }
            catch (Exception e)
            {
                throw new TemplateParserException("Failed to convert 'JObject' to 'UiPointArrayValue'. Caller: BuildPointArrayValue", e);
            }

            // Points keep the template order; each DTO point becomes a Point with the same X and
            // Y.
            var pointDtos = pointArrayDto.Value.Points.ToList();
            var points = new Point[pointDtos.Count];
            for (var i = 0; i < pointDtos.Count; i++)
            {
                var pointDto = pointDtos[i];
                points[i] = new Point(pointDto.X, pointDto.Y);
            }

            var pointArrayValue = new PointArrayValue(id, timestamp, points, isEditable)
            {
                IsValid = isValid,
                XAxisMin = pointArrayDto.XAxisMin,
                XAxisMax = pointArrayDto.XAxisMax,
                XAxisIncrement = pointArrayDto.XAxisIncrement,
                XAxisStepWidth = pointArrayDto.XAxisStepWidth,
                YAxisMin = pointArrayDto.YAxisMin,
                YAxisMax = pointArrayDto.YAxisMax,
                YAxisIncrement = pointArrayDto.YAxisIncrement,
                YAxisStepWidth = pointArrayDto.YAxisStepWidth,
                XMinValue = pointArrayDto.XMinValue,
                XMaxValue = pointArrayDto.XMaxValue,
                YMinValue = pointArrayDto.YMinValue,
                YMaxValue = pointArrayDto.YMaxValue,
            };
            return pointArrayValue;
        }

        private static IValue BuildDateTimeValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);

            var value = GrabDateTimeValue(facilityValueItem.AdditionalProperties, "Value", true).Unpack();
            // DateTimeOffset takes its offset from the parsed DateTime's Kind: UTC gives a zero
            // offset, while local or unspecified gives the machine's local offset.
            var valueOffset = new DateTimeOffset(value);

            var dateTimeValue = new DateTimeValue(id, timestamp, valueOffset, isEditable);
            dateTimeValue.IsValid = isValid;
            return dateTimeValue;
        }

        private static IValue BuildStringListValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);
            var properties = facilityValueItem.AdditionalProperties;

            // "Value" is the integer key of the selected option. The selectable subset is
            // mandatory only for editable values.
            var value = GrabIntValue(properties, "Value", true).Unpack();
            var selectablePossibleValues = GrabIntArrayValue(properties, "SelectablePossibleValues", isEditable);

            var stringSelectionValue = new StringSelectionValue(id, timestamp, value, isEditable, selectablePossibleValues);
            stringSelectionValue.IsValid = isValid;
            return stringSelectionValue;
        }

        private static IValue BuildManualStringListValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);
            var properties = facilityValueItem.AdditionalProperties;

            var operationMode = GrabIntValue(properties, "OperationMode", true).Unpack();
            // Only the field that matches the mode is read; the other stays 0. For example, mode 1
            // with ManualValue 3 gives value 0 and manualValue 3.
            var value = 0;
            var manualValue = 0;
            ValueMode mode;
            if (operationMode == 0)
            {
                value = GrabIntValue(properties, "Value", true).Unpack();
                mode = ValueMode.Auto;
            }
            else if (operationMode == 1)
            {
                manualValue = GrabIntValue(properties, "ManualValue", true).Unpack();
                mode = ValueMode.Manual;
            }
            else
            {
                throw new TemplateParserException($"Unknown operation mode integer '{operationMode}'");
            }

            var selectablePossibleValues = GrabIntArrayValue(properties, "SelectablePossibleValues", isEditable);

            var manualStringSelectionValue = new ManualStringSelectionValue(id, timestamp, value, manualValue, mode, isEditable, selectablePossibleValues);
            manualStringSelectionValue.IsValid = isValid;
            return manualStringSelectionValue;
        }

        private static IValue BuildTimeScheduleValue(UiTemplate.ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var id, out var isEditable, out var isValid);

            var rawValue = GrabValue(facilityValueItem.AdditionalProperties, "Value", true);
            // The schedule must be a JSON object; any other JSON shape is rejected before
            // deserialization.
            if (rawValue is not JObject valueObject)
            {
                throw new TemplateParserException($"Value for 'Value' was of unexpected type. Expected: 'JObject', Actual: '{rawValue.GetType().Name}'. Caller: BuildTimeScheduleValue");
            }

            UiTemplate.TimeSchedule? timeSchedule;
            try
            {
                timeSchedule = valueObject.ToObject<UiTemplate.TimeSchedule>();
                if (timeSchedule == null)
                {
                    throw new JsonSerializationException("Failed to serialize time schedule.");
                }
            }
            catch (Exception e)
            {
                throw new TemplateParserException("Failed to convert 'JObject' to 'TimeSchedule'. Caller: BuildTimeScheduleValue", e);
            }

            // An empty schedule is allowed and gives an empty value; it is only logged as a
            // warning.
            if (timeSchedule.TimeFrames.Count == 0)
            {
                Logging.Logger.Default().Warn("[ModelApiDtoConverter.BuildTimeScheduleValue] Received time schedule without any time frames. An empty value will be the result.");
            }

            var timeFrames = new List<AbstractTimeFrame>(timeSchedule.TimeFrames.Count);
            foreach (var timeFrameDto in timeSchedule.TimeFrames)
            {
                var startTime = timeFrameDto.StartTime;
                var stopTime = timeFrameDto.StopTime;

                var startDay = CommonDefinitions.Weekday.GetDayOfWeekFromInt(startTime.WDay);
                // Times become minutes since midnight. For example, 06:30 gives 6*60+30 = 390, and
                // 22:15 gives 1335. ConvertToDto(DayOfWeek, int) splits them back the same way.
                var startTotalMinutes = startTime.Hour * 60 + startTime.Min;
                var stopDay = CommonDefinitions.Weekday.GetDayOfWeekFromInt(stopTime.WDay);
                var stopTotalMinutes = stopTime.Hour * 60 + stopTime.Min;

                timeFrames.Add(new TimeFrame(startDay, startTotalMinutes, stopDay, stopTotalMinutes));
            }

            var timeScheduleValue = new TimeScheduleValue(id, timestamp, timeFrames, isEditable);
            timeScheduleValue.IsValid = isValid;
            return timeScheduleValue;
        }

        private static void GrabCommonValueProperties(UiTemplate.ValueItem valueItemDto, out string id, out bool isEditable, out bool isValid)
        {
            var fullName = valueItemDto.FullName?.Trim();
            // Without a FullName no value ID exists, so the item is rejected as a parser error
            // with its JSON in the message.
            if (string.IsNullOrEmpty(fullName))
            {
                var message = "Value ID ('FullName') was null empty. JSON:\n" + valueItemDto.ToIndentedJson();
                Logging.Logger.Default().Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(GrabCommonValueProperties)}] {message}");
                throw new TemplateParserException(message);
            }

            id = fullName;

            var properties = valueItemDto.AdditionalProperties;
            // Editable is mandatory. IsInvalid is optional and defaults to false, so a value is
            // valid unless the template marks it otherwise.
            isEditable = GrabBoolValue(properties, "Editable", true).Unpack();
            var isInvalid = GrabBoolValue(properties, "IsInvalid", false).GetValueOrDefault(false);
            isValid = !isInvalid;
        }

        #endregion

        #region Value descriptor builders

        private FloatValueDescriptor BuildFloatValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var properties = parsedValue.AdditionalProperties;
            var valueCategory = parsedValue.ValueCategory;

            // The unit ID defaults to -1 when absent. The unit text is used only when the unit
            // should be shown.
            var unitTextId = GrabUnitValue(properties, "UnitId", "UnitTextId", false, out var unitId);
            // The decimal count is mandatory for every number descriptor, whatever its category.
            var decimals = GrabIntValue(properties, "Decimal", true).Unpack();

            FloatValueDescriptor descriptor;
            // Only writable-style categories carry a range. Min and Max are then mandatory, the
            // default falls back to Min, and a missing step width is passed as -1. For example,
            // Min 5 and Max 80 with no DefaultValue give default 5.
            if (valueCategory is UiTemplate.ValueCategory.Parameter or UiTemplate.ValueCategory.ManualValue or UiTemplate.ValueCategory.LiveParameter)
            {
                var min = GrabDoubleValue(properties, "Min", true).Unpack();
                var max = GrabDoubleValue(properties, "Max", true).Unpack();
                // Equal bounds are allowed but logged. The 1e-6 tolerance treats 20.0000001 and 20
                // as equal.
                if (Math.Abs(min - max) < 1e-6f)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildFloatValueDescriptor)}] Equal minimum and maximum {min} for '{valueId}'");
                }

                var stepWidth = GrabDoubleValue(properties, "StepWidth", false);
                var defaultValue = GrabDoubleValue(properties, "DefaultValue", false);

                descriptor = new FloatValueDescriptor(valueId, decimals, min, max, defaultValue ?? min, stepWidth ?? -1d);
                if (stepWidth.HasValue)
                {
                    descriptor.StepWidth = stepWidth.Value;
                }
            }
            else
            {
                // Other categories such as live values get no range, only the decimal count and
                // step width -1.
                descriptor = new FloatValueDescriptor(valueId, decimals, -1d);
            }

            ((IValueDescriptorWritable) descriptor).UnitTextId = unitTextId;
            ((IValueDescriptorWritable) descriptor).UnitId = unitId;
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private StringValueDescriptor BuildTextValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var properties = parsedValue.AdditionalProperties;
            var valueCategory = parsedValue.ValueCategory;

            var parsedDefaultTextId = GrabTextId(properties, "DefaultValue", false, placeholderValues);
            // A missing default text becomes an empty constant text, so the descriptor always has
            // a default text ID.
            ITextId? defaultTextId = parsedDefaultTextId == null ? null : TextIdTokenizer.GetCorrectedTextId(parsedDefaultTextId, "text-");
            if (defaultTextId == null)
            {
                Logger.Warn("[ModelApiDtoConverter.BuildTextValueDescriptor] No default text ID found.");
                defaultTextId = new ConstantTextId("", false, false);
            }

            TextValueDescriptor descriptor;
            // Length limits exist only for writable-style categories. A missing MinLength gives 0
            // and a missing MaxLength gives int.MaxValue, so an absent limit does not restrict
            // input.
            if (valueCategory is UiTemplate.ValueCategory.Parameter or UiTemplate.ValueCategory.ManualValue or UiTemplate.ValueCategory.LiveParameter)
            {
                var minLength = GrabIntValue(properties, "MinLength", false).GetValueOrDefault();
                var maxLength = GrabIntValue(properties, "MaxLength", false).GetValueOrDefault(int.MaxValue);
                descriptor = new TextValueDescriptor(valueId, defaultTextId, minLength, maxLength);
            }
            else
            {
                descriptor = new TextValueDescriptor(valueId, defaultTextId);
            }

            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private StringValueDescriptor BuildStringValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var properties = parsedValue.AdditionalProperties;
            // Plain strings always read the optional length limits, whatever their category, with
            // the same 0 and int.MaxValue fallbacks.
            var minLength = GrabIntValue(properties, "MinLength", false).GetValueOrDefault();
            var maxLength = GrabIntValue(properties, "MaxLength", false).GetValueOrDefault(int.MaxValue);

            var descriptor = new StringValueDescriptor(valueId, minLength, maxLength);
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private StringSelectionValueDescriptor BuildStringSelectionValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            // Options are mandatory. A missing list still gives an empty option set with a
            // warning, because GrabPossibleStringSelectionValues returns an empty dictionary for
            // null.
            var possibleValues = GrabPossibleStringSelectionValues(parsedValue, "PossibleValues", true);

            var descriptor = new StringSelectionValueDescriptor(valueId, possibleValues);
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private StringSelectionValueDescriptor BuildManualStringSelectionValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var possibleValues = GrabPossibleStringSelectionValues(parsedValue, "PossibleValues", true);

            var descriptor = new ManualStringSelectionValueDescriptor(valueId, possibleValues);
            // ApplyCommonValues sets category, permissions and overridability, so the overrides
            // below must come after it or they would be overwritten.
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            var writableDescriptor = (IValueDescriptorWritable) descriptor;
            writableDescriptor.ValueCategory = ValueCategory.LiveValue;
            // In hardware components the manual selection is overridable and needs the ForceValues
            // permission to write; elsewhere it keeps the template's write permission and is not
            // overridable.
            writableDescriptor.IsOverridable = _isParsingComponentWithForcableValues;
            writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.ForceValues : descriptor.WritePermission;
            return descriptor;
        }

        private BooleanValueDescriptor BuildBooleanValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var defaultValue = GrabBoolValue(parsedValue.AdditionalProperties, "DefaultValue", false);

            // Without a DefaultValue the descriptor's own default applies instead of false.
            var descriptor = defaultValue.HasValue
                ? new BooleanValueDescriptor(valueId, defaultValue.Value)
                : new BooleanValueDescriptor(valueId);
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private DigitalValueDescriptor BuildManualBooleanValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var descriptor = new DigitalValueDescriptor(valueId);
            // As with the manual selection, the common values are applied first and the
            // forcable-value settings and LiveValue category after, so the latter win.
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            var writableDescriptor = (IValueDescriptorWritable) descriptor;
            writableDescriptor.IsOverridable = _isParsingComponentWithForcableValues;
            writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.ForceValues : descriptor.WritePermission;
            writableDescriptor.ValueCategory = ValueCategory.LiveValue;
            return descriptor;
        }

        private FloatValueDescriptor BuildManualNumberParameterDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            // Builds a normal float descriptor, including range and units, and then adds the
            // manual-value overrides.
            var descriptor = BuildFloatValueDescriptor(valueId, parsedValue, placeholderValues);

            var writableDescriptor = (IValueDescriptorWritable) descriptor;
            writableDescriptor.IsOverridable = _isParsingComponentWithForcableValues;
            writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.ForceValues : descriptor.WritePermission;
            writableDescriptor.ValueCategory = ValueCategory.LiveValue;
            return descriptor;
        }

        private IntValueDescriptor BuildIntValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var properties = parsedValue.AdditionalProperties;
            var valueCategory = parsedValue.ValueCategory;

            var unitTextId = GrabUnitValue(properties, "UnitId", "UnitTextId", false, out var unitId);
            // A missing step width is passed as -1.
            var stepWidth = GrabLongValue(properties, "StepWidth", false).GetValueOrDefault(-1L);

            IntValueDescriptor descriptor;
            // Range and default follow the float builder's rules: Min and Max are mandatory for
            // writable-style categories, and the default falls back to Min.
            if (valueCategory is UiTemplate.ValueCategory.Parameter or UiTemplate.ValueCategory.ManualValue or UiTemplate.ValueCategory.LiveParameter)
            {
                var min = GrabLongValue(properties, "Min", true).Unpack();
                var max = GrabLongValue(properties, "Max", true).Unpack();
                if (min == max)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildIntValueDescriptor)}] Equal minimum and maximum {min} for '{valueId}'");
                }

                var defaultValue = GrabLongValue(properties, "DefaultValue", false);
                descriptor = new IntValueDescriptor(valueId, min, max, defaultValue ?? min, stepWidth);
            }
            else
            {
                descriptor = new IntValueDescriptor(valueId, stepWidth);
            }

            ((IValueDescriptorWritable) descriptor).UnitTextId = unitTextId;
            ((IValueDescriptorWritable) descriptor).UnitId = unitId;
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private UnsignedIntValueDescriptor BuildUnsignedIntValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var properties = parsedValue.AdditionalProperties;
            var valueCategory = parsedValue.ValueCategory;

            var unitTextId = GrabUnitValue(properties, "UnitId", "UnitTextId", false, out var unitId);
            // A missing step width is 0 here, unlike -1 for signed integers, because an unsigned
            // type has no negative marker.
            var stepWidth = GrabUnsignedLongValue(properties, "StepWidth", false).GetValueOrDefault(0ul);

            UnsignedIntValueDescriptor descriptor;
            if (valueCategory is UiTemplate.ValueCategory.Parameter or UiTemplate.ValueCategory.ManualValue or UiTemplate.ValueCategory.LiveParameter)
            {
                // Min and Max are mandatory for writable-style categories and the default falls
                // back to Min, as for the other number descriptors.
                var min = GrabUnsignedLongValue(properties, "Min", true).Unpack();
                var max = GrabUnsignedLongValue(properties, "Max", true).Unpack();
                if (min == max)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildUnsignedIntValueDescriptor)}] Equal minimum and maximum {min} for '{valueId}'");
                }

                var defaultValue = GrabUnsignedLongValue(properties, "DefaultValue", false);
                descriptor = new UnsignedIntValueDescriptor(valueId, min, max, defaultValue ?? min, stepWidth);
            }
            else
            {
                descriptor = new UnsignedIntValueDescriptor(valueId, stepWidth);
            }

            ((IValueDescriptorWritable) descriptor).UnitTextId = unitTextId;
            ((IValueDescriptorWritable) descriptor).UnitId = unitId;
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private PointArrayValueDescriptor? BuildPointArrayValueDescriptor(
            string valueId,
            UiTemplate.ValueMetadata parsedValue,
            IReadOnlyDictionary<string, string> placeholderValues,
            UiTemplate.Component parsedComponent)
        {
            var properties = parsedValue.AdditionalProperties;

            // Units and axis labels are read before the format is checked, so a missing label text
            // ID throws even for formats that end up without a descriptor.
            var xUnitTextId = GrabUnitValue(properties, "XUnitId", "XUnitTextId", false, out var xUnitId);
            var yUnitTextId = GrabUnitValue(properties, "YUnitId", "YUnitTextId", false, out var yUnitId);
            var xLabelTextId = GrabTextId(properties, "XDescriptionTextId", true);
            var yLabelTextId = GrabTextId(properties, "YDescriptionTextId", true);

            string? maxOutsideTemperatureValueId = null;
            string? minFlowTemperatureValueId = null;
            string? maxFlowTemperatureValueId = null;

            var displayFormat = GrabStringValue(properties, "DisplayFormat", true);
            PointArrayValueType visualizationType;
            // The display format is mandatory; HeatingCurve, BarChart and ListFormat are the only
            // accepted strings.
            switch (displayFormat)
            {
                case "HeatingCurve": visualizationType = PointArrayValueType.HeatingCurve; break;
                case "BarChart": visualizationType = PointArrayValueType.BarChart; break;
                case "ListFormat": visualizationType = PointArrayValueType.List; break;
                default:
                    throw new TemplateParserException("Unsupported value for 'DisplayFormat' (point array value)");
            }

            // A heating curve refers to other values of the same component by ID, built from
            // component type and index. For example, HeatingCircuit index 1 gives
            // "HeatingCircuit.1.maxHeatingOutsideTempDegC". The flow temperature names depend on
            // the reported version.
            if (visualizationType == PointArrayValueType.HeatingCurve)
            {
                if (_requestedVersion < ModelApiDtoConverterDefs.CHANGED_HEATING_CURVE_PARAMS_VERSION)
                {
                    maxFlowTemperatureValueId = $"{parsedComponent.Type}.{parsedComponent.ComponentIndex}.maxFlowTempDegC";
                    minFlowTemperatureValueId = $"{parsedComponent.Type}.{parsedComponent.ComponentIndex}.minFlowTempDegC";
                }
                else
                {
                    maxFlowTemperatureValueId = $"{parsedComponent.Type}.{parsedComponent.ComponentIndex}.temperatureTypeMaxFlowTempDegC";
                    minFlowTemperatureValueId = $"{parsedComponent.Type}.{parsedComponent.ComponentIndex}.temperatureTypeMinFlowTempDegC";
                }

                maxOutsideTemperatureValueId = $"{parsedComponent.Type}.{parsedComponent.ComponentIndex}.maxHeatingOutsideTempDegC";
            }

            // Bar chart and list formats return null, which BuildValueDescriptors logs as a failed
            // parse and leaves out of the map.
            if (visualizationType != PointArrayValueType.HeatingCurve) return null;

            // The axes span the whole double range, so the descriptor itself sets no axis limits.
            var descriptor = new PointArrayValueDescriptor(valueId, (string?) null, maxOutsideTemperatureValueId, minFlowTemperatureValueId, maxFlowTemperatureValueId)
            {
                VisualizationType = visualizationType,
                XAxisUnitId = xUnitId,
                YAxisUnitId = yUnitId,
                XAxisUnitTextId = xUnitTextId,
                YAxisUnitTextId = yUnitTextId,
                XAxisMin = double.MinValue,
                XAxisMax = double.MaxValue,
                YAxisMin = double.MinValue,
                YAxisMax = double.MaxValue,
                XAxisLabelTextId = xLabelTextId,
                YAxisLabelTextId = yLabelTextId,
            };
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private DateTimeValueDescriptor BuildDateTimeDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var descriptor = new DateTimeValueDescriptor(valueId);
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            return descriptor;
        }

        private TimeScheduleValueDescriptor BuildTimeScheduleValueDescriptor(string valueId, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var descriptor = new TimeScheduleValueDescriptor(valueId);
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);
            ((IValueDescriptorWritable) descriptor).ValueCategory = ValueCategory.TimeSchedule;
            return descriptor;
        }

        private void ApplyCommonValues(IValueDescriptor valueDescriptor, UiTemplate.ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var properties = parsedValue.AdditionalProperties;

            // The caption text ID is mandatory, the info and fully qualified text IDs are
            // optional, and the category decides whether the descriptor is overridable.
            var captionTextId = GrabTextId(properties, "TextId", true, placeholderValues);
            var infoTextId = string.IsNullOrWhiteSpace(parsedValue.InfoTextId) ? null : TextIdTokenizer.Parse(parsedValue.InfoTextId);
            var fullQualifiedTextId = GrabTextId(properties, "FullQualifiedTextId", false, placeholderValues);
            var readPermission = ConvertPermission(parsedValue.ReadPermission);
            var writePermission = ConvertPermission(parsedValue.WritePermission);
            var logLevel = ConvertLogLevel(parsedValue.LogLevel);
            var parsedValueCategory = parsedValue.ValueCategory;

            var isOverridable = false;
            ValueCategory valueCategory;
            // A ManualValue category becomes a live value that is overridable; all other
            // categories map one to one and are not overridable.
            switch (parsedValueCategory)
            {
                case UiTemplate.ValueCategory.Parameter:
                    valueCategory = ValueCategory.Parameter;
                    break;
                case UiTemplate.ValueCategory.LiveValue:
                    valueCategory = ValueCategory.LiveValue;
                    break;
                case UiTemplate.ValueCategory.ManualValue:
                    isOverridable = true;
                    valueCategory = ValueCategory.LiveValue;
                    break;
                case UiTemplate.ValueCategory.LiveParameter:
                    valueCategory = ValueCategory.LiveParameter;
                    break;
                case UiTemplate.ValueCategory.OperatingHours:
                    valueCategory = ValueCategory.OperatingHours;
                    break;
                case UiTemplate.ValueCategory.Counter:
                    valueCategory = ValueCategory.Counter;
                    break;
                // INVALID and any unknown category throw, so a descriptor never receives a guessed
                // category.
                case UiTemplate.ValueCategory.INVALID:
                default:
                    throw new TemplateParserException($"Unknown value category: {parsedValueCategory}");
            }

            var writableDescriptor = (IValueDescriptorWritable) valueDescriptor;
            writableDescriptor.ReadPermission = readPermission;
            writableDescriptor.WritePermission = writePermission;
            writableDescriptor.ValueCategory = valueCategory;
            writableDescriptor.IsOverridable = isOverridable;
            writableDescriptor.LogLevel = logLevel;

            // A missing caption falls back to the trimmed Name as a constant text, and to
            // "<null-text-id>" if even that is missing. A caption that is present gets the "text-"
            // prefix correction.
            if (captionTextId.IsNullOrEmpty())
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ApplyCommonValues)}] Text ID was null or empty! JSON:\n{parsedValue.ToIndentedJson()}");
                captionTextId = new ConstantTextId(GrabStringValue(properties, "Name", true)?.Trim() ?? "<null-text-id>", true, true);
            }
            else
            {
                captionTextId = TextIdTokenizer.GetCorrectedTextId(captionTextId, "text-");
            }

            // Info text IDs use the "info-" prefix, while caption and fully qualified captions use
            // "text-".
            if (!infoTextId.IsNullOrEmpty())
            {
                infoTextId = TextIdTokenizer.GetCorrectedTextId(infoTextId, "info-");
            }

            writableDescriptor.CaptionTextId = captionTextId;
            writableDescriptor.InfoTextId = infoTextId;
            writableDescriptor.FullQualifiedCaptionTextId = TextIdTokenizer.GetCorrectedTextId(fullQualifiedTextId, "text-");
            // The trend line default exists only when the template sets at least one trend
            // property.
            writableDescriptor.DefaultTrendlineConfig = GetDefaultTrendlineConfiguration(parsedValue);
        }

        private TrendlineConfig? GetDefaultTrendlineConfiguration(UiTemplate.ValueMetadata parsedValue)
        {
            var properties = parsedValue.AdditionalProperties;

            // All five trend properties are optional. If any one is present, the missing ones take
            // their defaults: 100 at the top, 0 at the bottom, offset 0, thickness 1 and no
            // colour. For example, only DefaultLineThicknessPx=2 gives (100, 0, 0, 2, null).
            var lineColor = GrabIntValue(properties, "DefaultLineColorHex", false);
            var lineThickness = GrabDoubleValue(properties, "DefaultLineThicknessPx", false);
            var offset = GrabDoubleValue(properties, "DefaultOffsetPerc", false);
            var valueAt0Percent = GrabDoubleValue(properties, "ValueAt0Perc", false);
            var valueAt100Percent = GrabDoubleValue(properties, "ValueAt100Perc", false);

            if (lineColor.HasValue || lineThickness.HasValue || offset.HasValue || valueAt0Percent.HasValue || valueAt100Percent.HasValue)
            {
                return new TrendlineConfig(
                    valueAt100Percent ?? 100d,
                    valueAt0Percent ?? 0d,
                    offset ?? 0d,
                    lineThickness ?? 1d,
                    lineColor);
            }

            return null;
        }

        private static ITextId? GrabUnitValue(
            IDictionary<string, object> additionalProperties,
            string idName,
            string textIdName,
            bool isMandatory,
            out int unitId,
            [CallerMemberName] string? caller = null)
        {
            // A missing unit ID gives -1 through the out parameter even when no text is returned.
            var parsedUnitId = GrabIntValue(additionalProperties, idName, isMandatory, caller);
            unitId = parsedUnitId ?? -1;

            // CommonDefinitions.Units decides from the unit ID whether a unit is shown; when not,
            // the unit text is not read.
            if (!CommonDefinitions.Units.ShouldIncludeUnit(parsedUnitId)) return null;

            var unitTextId = GrabTextId(additionalProperties, textIdName, isMandatory, caller);
            if (unitTextId == null) return null;

            return TextIdTokenizer.GetCorrectedTextId(unitTextId, "text-");
        }

        private IReadOnlyDictionary<int, StringSelectionOption> GrabPossibleStringSelectionValues(
            UiTemplate.ValueMetadata parsedValue,
            string name,
            bool isMandatory,
            [CallerMemberName] string? caller = null)
        {
            // A missing option list is logged and gives an empty dictionary instead of throwing.
            var rawValue = GrabValue(parsedValue.AdditionalProperties, name, isMandatory, caller);
            if (rawValue == null)
            {
                var message = "Possible value selection was null. Caller: " + caller;
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(GrabPossibleStringSelectionValues)}] {message}");
                return new Dictionary<int, StringSelectionOption>(0);
            }

            UiTemplate.PossibleValue[]? possibleValues;
            try
            {
                // The list must be a JSON array; any other shape leaves possibleValues null and
                // throws below.
                possibleValues = (rawValue as JArray)?.ToObject<UiTemplate.PossibleValue[]>();
            }
            catch (Exception e)
            {
                throw new TemplateParserException("Failed to convert JArray to possible value array. Caller: " + caller, e);
            }

            if (possibleValues == null)
            {
                throw new TemplateParserException($"Possible value array was of unexpected type '{rawValue.GetType().Name}' Caller: {caller}");
            }

            var options = new Dictionary<int, StringSelectionOption>(possibleValues.Length);
            foreach (var possibleValue in possibleValues)
            {
                var key = possibleValue.Value;
                // The text ID is parsed and corrected first. A blank TextId then replaces it with
                // a constant such as "Value 3 (no text-ID)", so every option has a readable
                // caption.
                var textId = TextIdTokenizer.Parse(possibleValue.TextId);
                textId = TextIdTokenizer.GetCorrectedTextId(textId, "text-");

                if (string.IsNullOrWhiteSpace(possibleValue.TextId))
                {
                    var json = parsedValue.ToIndentedJson();
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringSelectionValueDescriptor)}] 'TextId' is empty. JSON:\n{json}");
                    textId = new ConstantTextId($"Value {key} (no text-ID)", true, true);
                }

                // The option's write permission is optional and falls back to Permission.None when
                // absent.
                var writePermission = ConvertPermission(possibleValue.WritePermission, false);
                var option = new StringSelectionOption(key, textId, possibleValue.IconId, writePermission ?? Permission.None);
                // Options are keyed by their integer value; a later option with the same key is
                // logged and dropped, and the first one stays.
                if (!options.TryAdd(option.Key, option))
                {
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringSelectionValueDescriptor)}] Duplicate selection key found: '{possibleValue.Value}', ID: {possibleValue._Id}");
                }
            }

            return options;
        }

        private static Permission? ConvertPermission(UiTemplate.PossibleValueWritePermission? parsedPermission, bool isMandatory, [CallerMemberName] string? caller = null)
        {
            // Returns null for a missing permission unless the caller marks it mandatory, in which
            // case MandatoryValueException is thrown.
            if (!parsedPermission.HasValue)
            {
                if (isMandatory)
                {
                    throw new MandatoryValueException("Mandatory permissions was null! Caller: " + caller);
                }

                return null;
            }

            switch (parsedPermission.Value)
            {
                case UiTemplate.PossibleValueWritePermission.Customer: return Permission.CustomerLogin;
                case UiTemplate.PossibleValueWritePermission.Expert: return Permission.ExpertLogin;
                case UiTemplate.PossibleValueWritePermission.Service: return Permission.ServiceLogin;
                case UiTemplate.PossibleValueWritePermission.Developer: return Permission.DeveloperLogin;
                // Both None and INVALID map to Nobody, so an option with a broken permission
                // cannot be written.
                case UiTemplate.PossibleValueWritePermission.None: return Permission.Nobody;
                case UiTemplate.PossibleValueWritePermission.INVALID: return Permission.Nobody;
                default:
                    throw new ArgumentOutOfRangeException(nameof(parsedPermission));
            }
        }

        private static Permission ConvertPermission(UiTemplate.ReadPermission readPermission)
        {
            // Unlike the component variant, this mapping has no INVALID case, so an INVALID value
            // reaches the default branch and throws.
            switch (readPermission)
            {
                case UiTemplate.ReadPermission.Customer: return Permission.CustomerLogin;
                case UiTemplate.ReadPermission.Service: return Permission.ServiceLogin;
                case UiTemplate.ReadPermission.Developer: return Permission.DeveloperLogin;
                case UiTemplate.ReadPermission.Expert: return Permission.ExpertLogin;
                case UiTemplate.ReadPermission.None: return Permission.Nobody;
                default:
                    throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, $"Mapping for permission '{readPermission}' not implemented!");
            }
        }

        private static Permission ConvertPermission(UiTemplate.ComponentReadPermission readPermission)
        {
            // The component variant maps INVALID to Nobody, so a component with a broken
            // permission is hidden instead of failing the parse.
            switch (readPermission)
            {
                case UiTemplate.ComponentReadPermission.Customer: return Permission.CustomerLogin;
                case UiTemplate.ComponentReadPermission.Service: return Permission.ServiceLogin;
                case UiTemplate.ComponentReadPermission.Developer: return Permission.DeveloperLogin;
                case UiTemplate.ComponentReadPermission.Expert: return Permission.ExpertLogin;
                case UiTemplate.ComponentReadPermission.None: return Permission.Nobody;
                case UiTemplate.ComponentReadPermission.INVALID: return Permission.Nobody;
                default:
                    throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, $"Mapping for permission '{readPermission}' not implemented!");
            }
        }

        private static Permission ConvertPermission(UiTemplate.WritePermission writePermission)
        {
            // No INVALID case either; any unmapped write permission throws
            // ArgumentOutOfRangeException.
            switch (writePermission)
            {
                case UiTemplate.WritePermission.Customer: return Permission.CustomerLogin;
                case UiTemplate.WritePermission.Service: return Permission.ServiceLogin;
                case UiTemplate.WritePermission.Developer: return Permission.DeveloperLogin;
                case UiTemplate.WritePermission.Expert: return Permission.ExpertLogin;
                case UiTemplate.WritePermission.None: return Permission.Nobody;
                default:
                    throw new ArgumentOutOfRangeException(nameof(writePermission), writePermission, $"Mapping for permission '{writePermission}' not implemented!");
            }
        }

        private static ValueLogLevel ConvertLogLevel(UiTemplate.LogLevel parsedValue)
        {
            switch (parsedValue)
            {
                case UiTemplate.LogLevel.Trace: return ValueLogLevel.Trace;
                case UiTemplate.LogLevel.Debug: return ValueLogLevel.Debug;
                case UiTemplate.LogLevel.Info: return ValueLogLevel.Info;
                case UiTemplate.LogLevel.Warning: return ValueLogLevel.Warning;
                case UiTemplate.LogLevel.Error: return ValueLogLevel.Error;
                case UiTemplate.LogLevel.Critical: return ValueLogLevel.Critical;
                // INVALID maps to the least severe level instead of throwing.
                case UiTemplate.LogLevel.INVALID: return ValueLogLevel.Trace;
                default:
                    throw new ArgumentOutOfRangeException(nameof(parsedValue), parsedValue, $"Mapping for log level '{parsedValue}' not implemented!");
            }
        }

        private static UiTemplate.Submenu[]? GrabSubmenus(IDictionary<string, object> additionalProperties, string name, bool isMandatory, [CallerMemberName] string? caller = null)
        {
            // A missing entry gives null; an entry that is not a JSON array or cannot be converted
            // throws TemplateParserException naming the caller.
            var rawValue = GrabValue(additionalProperties, name, isMandatory, caller);
            if (rawValue == null) return null;

            UiTemplate.Submenu[]? submenus;
            try
            {
                submenus = (rawValue as JArray)?.ToObject<UiTemplate.Submenu[]>();
            }
            catch (Exception e)
            {
                throw new TemplateParserException("Failed to convert JArray to submenu array. Caller: " + caller, e);
            }

            if (submenus == null)
            {
                throw new TemplateParserException($"Submenu array was of unexpected type '{rawValue.GetType().Name}' Caller: {caller}");
            }

            return submenus;
        }

        private static UiTemplate.ValueRefMenu[]? GrabValueRefMenus(IDictionary<string, object> additionalProperties, string name, bool isMandatory, [CallerMemberName] string? caller = null)
        {
            // Same rules as GrabSubmenus: missing gives null, and a wrong shape or a failed
            // conversion throws.
            var rawValue = GrabValue(additionalProperties, name, isMandatory, caller);
            if (rawValue == null) return null;

            UiTemplate.ValueRefMenu[]? valueRefMenus;
            try
            {
                valueRefMenus = (rawValue as JArray)?.ToObject<UiTemplate.ValueRefMenu[]>();
            }
            catch (Exception e)
            {
                throw new TemplateParserException("Failed to convert JArray to value ref menu array. Caller: " + caller, e);
            }

            if (valueRefMenus == null)
            {
                throw new TemplateParserException($"Value ref menu array was of unexpected type '{rawValue.GetType().Name}' Caller: {caller}");
            }

            return valueRefMenus;
        }

        private static string GetParseInitialValuesSummary(
            int facilityValuesCounter,
            int parsedValuesCounter,
            int mandatoryValueViolationCounter,
            int duplicateValueIdCounter,
            int parserExceptionCounter,
            int otherExceptionCounter)
        {
            var summary = new StringBuilder();
            // "{0,-35}" left-aligns each label in a 35-character column. For example, "- Count of
            // parsed values" (24 characters) gets 11 padding spaces before ": 8/10".
            summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed values", parsedValuesCounter, facilityValuesCounter).AppendLine();

            // Zero counters are left out so the summary shows only the problems that actually
            // occurred.
            if (mandatoryValueViolationCounter != 0)
                summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Mandatory value violations", mandatoryValueViolationCounter).AppendLine();
            if (duplicateValueIdCounter != 0)
                summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Found duplicate value IDs", duplicateValueIdCounter).AppendLine();
            if (parserExceptionCounter != 0)
                summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of parser exceptions", parserExceptionCounter).AppendLine();
            if (otherExceptionCounter != 0)
                summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of other exceptions", otherExceptionCounter).AppendLine();

            return summary.ToString();
        }

        private static string GetParseComponentsSummary(
            int componentsCounter,
            int parsedComponentsCounter,
            int mandatoryValueViolationCounter,
            int valueMetadataCounter,
            int parsedValueMetadataCounter,
            int duplicateValueIdCounter,
            int parserExceptionCounter,
            int otherExceptionCounter)
        {
            var summary = new StringBuilder();
            // Two "parsed/total" lines come first, one for components and one for value metadata;
            // the failure lines follow only when their counters are nonzero.
            summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed components", parsedComponentsCounter, componentsCounter).AppendLine();
            summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed value metadata", parsedValueMetadataCounter, valueMetadataCounter).AppendLine();

            if (mandatoryValueViolationCounter != 0)
                summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Mandatory value violations", mandatoryValueViolationCounter).AppendLine();
            if (duplicateValueIdCounter != 0)
                summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Found duplicate value IDs", duplicateValueIdCounter).AppendLine();
            if (parserExceptionCounter != 0)
                summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of parser exceptions", parserExceptionCounter).AppendLine();
            if (otherExceptionCounter != 0)
                summary.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of other exceptions", otherExceptionCounter).AppendLine();

            return summary.ToString();
        }

        #endregion

        #region Static methods

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetNewModelId()
        {
            // Each outgoing model object gets a new random GUID string as its Id.
            return Guid.NewGuid().ToString();
        }

        private static File EncodeFileContentBytes(byte[]? fileContent, FileContentFormat format = FileContentFormat.Base64)
        {
            string fileContentAsStr;
            // Null content is sent as an empty string with FileSize 0. Only Base64 is supported;
            // any other format throws NotSupportedException.
            if (fileContent == null)
            {
                fileContentAsStr = string.Empty;
            }
            else if (format == FileContentFormat.Base64)
            {
                fileContentAsStr = Convert.ToBase64String(fileContent);
            }
            else
            {
                throw new NotSupportedException($"Format {format} not supported/implemented!");
            }

            // Path, name and suffix are empty here; callers such as ToFilePayload fill in what
            // they know afterwards.
            return new File
            {
                Id = GetNewModelId(),
                FileContent = fileContentAsStr,
                FileContentFormat = format,
                FileInfo = new FileInfo
                {
                    Id = GetNewModelId(),
                    FileSize = Convert.ToUInt32(fileContent?.Length ?? 0),
                    AbsoluteFilePath = string.Empty,
                    RelativeFilePath = string.Empty,
                    FileName = string.Empty,
                    FileSuffix = string.Empty
                }
            };
        }

        private static byte[] DecodeFileContentBytes(File? fileDto)
        {
            if (fileDto == null) throw new ArgumentNullException(nameof(fileDto));

            var format = fileDto.FileContentFormat;
            // Null content is treated as empty and decodes to an empty byte array. Invalid Base64
            // makes Convert.FromBase64String throw FormatException.
            var content = fileDto.FileContent ?? string.Empty;

            if (format == FileContentFormat.Base64) return Convert.FromBase64String(content);
            throw new NotSupportedException($"Format {format} not supported/implemented!");
        }

        private static string DecodeFileContent(File fileDto)
        {
            var bytes = DecodeFileContentBytes(fileDto);
            // The decoded bytes are read as UTF-8 text.
            return Encoding.UTF8.GetString(bytes);
        }

        private static LanguageTypeUI ConvertToDto(Language lang)
        {
            switch (lang)
            {
                case Language.DE: return LanguageTypeUI.DE;
                case Language.EN: return LanguageTypeUI.EN;
                case Language.FR: return LanguageTypeUI.FR;
                case Language.IT: return LanguageTypeUI.IT;
                case Language.SL: return LanguageTypeUI.SL;
                case Language.CS: return LanguageTypeUI.CS;
                case Language.PL: return LanguageTypeUI.PL;
                case Language.SV: return LanguageTypeUI.SV;
                case Language.ES: return LanguageTypeUI.ES;
                case Language.HU: return LanguageTypeUI.HU;
                case Language.FI: return LanguageTypeUI.FI;
                case Language.DA: return LanguageTypeUI.DA;
                case Language.NL: return LanguageTypeUI.NL;
                case Language.RU: return LanguageTypeUI.RU;
                case Language.SR: return LanguageTypeUI.SR;
                case Language.HR: return LanguageTypeUI.HR;
                case Language.SK: return LanguageTypeUI.SK;

                // Default is not a concrete language and is rejected with
                // InvalidOperationException; any other unmapped value throws ModelApiDataException
                // after the switch.
                case Language.Default:
                    throw new InvalidOperationException("Cannot use 'Default' as parameter here!");
            }

            throw new ModelApiDataException($"Language enum conversion not implemented for {lang}!");
        }

        private static UiTimeFrame ConvertToDto(TimeFrame timeFrame)
        {
            // Start and end are converted the same way. The business type names the second point
            // End, while the DTO names it StopTime.
            var startTimeDto = ConvertToDto(timeFrame.StartDay, timeFrame.StartTotalMinutes);
            var endTimeDto = ConvertToDto(timeFrame.EndDay, timeFrame.EndTotalMinutes);

            return new UiTimeFrame
            {
                Id = GetNewModelId(),
                StartTime = startTimeDto,
                StopTime = endTimeDto
            };
        }

        private static UiPointOfTime ConvertToDto(DayOfWeek weekDay, int totalMinutes)
        {
            // Minutes are split back into hour and minute: 1335 gives Hour 22 and Min 15. No
            // wrapping is applied, so 1440 would give Hour 24.
            var result =
                new UiPointOfTime
                {
                    Id = GetNewModelId(),
                    Hour = totalMinutes / 60,
                    Min = totalMinutes % 60
                };

            // Every DayOfWeek has a case; the throwing arm covers only integers cast to DayOfWeek
            // outside its range.
            result.WDay = weekDay switch
            {
                DayOfWeek.Friday => Weekdays.Friday,
                DayOfWeek.Monday => Weekdays.Monday,
                DayOfWeek.Saturday => Weekdays.Saturday,
                DayOfWeek.Sunday => Weekdays.Sunday,
                DayOfWeek.Thursday => Weekdays.Thursday,
                DayOfWeek.Tuesday => Weekdays.Tuesday,
                DayOfWeek.Wednesday => Weekdays.Wednesday,
                _ => throw new ArgumentOutOfRangeException(nameof(weekDay))
            };

            return result;
        }

        private static User ConvertToBo(LicenseFileData interpretedLicenseFile)
        {
            // The license role is the user's active role and is passed as both the first and the
            // third constructor argument, with CustomerLogin as the second.
            var activeRole = ConvertToBo(interpretedLicenseFile.LicenseRole);

            DateTime? validUntil = null;
            var validUntilStr = interpretedLicenseFile.ExpiryDate;
            // The expiry date is parsed with the current culture. A blank or unparsable date
            // leaves CredentialsExpiryDate null.
            if (!string.IsNullOrWhiteSpace(validUntilStr) && DateTime.TryParse(validUntilStr, out var expiryDate)) validUntil = expiryDate;

            return new User(activeRole, Permission.CustomerLogin, activeRole)
            {
                FullName = interpretedLicenseFile.UserFullName,
                Company = interpretedLicenseFile.UserCompany,
                Occupation = interpretedLicenseFile.UserOccupation,

                UserId = interpretedLicenseFile.UserId,
                CredentialsExpiryDate = validUntil
            };
        }

        private Common.Api.Requests.Errors.Error? ConvertToBo(Error? errorDto)
        {
            // A null error gives null, which ToErrorLogs passes on into the log entry.
            if (errorDto == null) return null;

            // The mapped group is used even when the mapping fails; ErrorGroup.Unknown is passed
            // as the fallback and the failure is logged.
            if (!errorDto.ErrorKey.ErrorGroup.TryMapEnum(ErrorGroup.Unknown, out var errorGroup))
            {
                Logger.Error($"[{nameof(ConvertToBo)}] Failed to map error group enum! Value: {errorDto.ErrorKey.ErrorGroup}");
            }

            var errorKey = new ErrorEntryKey
            {
                Id = errorDto.ErrorKey.ErrorId,
                Group = errorGroup,
                Path = errorDto.ErrorKey.ErrorOrigin
            };

            // Severity follows the same pattern, with Error as the fallback.
            if (!errorDto.ErrorSeverity.TryMapEnum(Common.Api.Requests.Errors.Severity.Error, out var severity))
            {
                Logger.Error($"[{nameof(ConvertToBo)}] Failed to map error severity enum! Value: {errorDto.ErrorSeverity}");
            }

            // The timestamp is read as UTC seconds.
            var timeStamp = errorDto.TimeStamp.DateTimeFromUtcSeconds();

            return new Common.Api.Requests.Errors.Error
            (
                errorKey,
                severity,
                timeStamp,
                errorDto.IsSolved,
                errorDto.IsAcknowledged
            );
        }

        private static ErrorLogEventFlags ConvertToBo(ErrorEvent errorEvent)
        {
            // Acknowledged, Gone and Occurred each map to one flag; every other event gives None.
            switch (errorEvent)
            {
                case ErrorEvent.Acknowledged: return ErrorLogEventFlags.Acknowledged;
                case ErrorEvent.Gone: return ErrorLogEventFlags.ErrorGone;
                case ErrorEvent.Occurred: return ErrorLogEventFlags.ErrorOccurred;
                default: return ErrorLogEventFlags.None;
            }
        }

        private IBaseModel BuildLicenseFilePayload(LoginCredentials credentials)
        {
            // The stored license text is encoded as UTF-8 bytes and those bytes are Base64-encoded
            // for sending. FileSize is the UTF-8 byte count. For example, a 4-character ASCII text
            // gives 4 bytes, FileSize 4 and an 8-character Base64 string.
            var licenseFileContentB64 = ((LicenseCredentialsBase) credentials).LicenseFileContent.ToPlainString();
            var licenseFileContentRaw = Encoding.UTF8.GetBytes(licenseFileContentB64);
            var sendLicenseFileContent = Convert.ToBase64String(licenseFileContentRaw);
            // Defaults used when no file path is known: name "license" with suffix ".lic", and
            // empty paths.
            var fileName = "license";
            var absoluteFilePath = string.Empty;
            var relativeFilePath = string.Empty;
            var fileSuffix = ".lic";
            var fileSize = Convert.ToUInt32(licenseFileContentRaw.Length);

            // For file-based credentials the name and suffix come from the path. For example,
            // "keys/site.lic" gives "site" and ".lic". A path the framework rejects only logs a
            // warning, and the defaults stay.
            if (credentials is LicenseFileCredentials licenseFileCredentials)
            {
                try
                {
                    absoluteFilePath = licenseFileCredentials.LicenseFilePath;
                    fileName = System.IO.Path.GetFileNameWithoutExtension(absoluteFilePath);
                    fileSuffix = System.IO.Path.GetExtension(absoluteFilePath);
                }
                catch (Exception e)
                {
                    Logger.Warn($"[ModelApiDtoConverter.ToChangeUserRequestPayload] Failed to extract license file info.", e);
                }
            }

            return new File
            {
                Id = GetNewModelId(),
                FileContent = sendLicenseFileContent,
                FileContentFormat = FileContentFormat.Base64,

                FileInfo = new FileInfo
                {
                    Id = GetNewModelId(),
                    AbsoluteFilePath = absoluteFilePath,
                    FileName = fileName,
                    RelativeFilePath = relativeFilePath,
                    FileSuffix = fileSuffix,
                    FileSize = fileSize,
                }
            };
        }

        private static Permission ConvertToBo(UserRole userRole)
        {
            // Only the four login roles map to permissions; any other role throws
            // ModelApiDataException.
            switch (userRole)
            {
                case UserRole.Customer: return Permission.CustomerLogin;
                case UserRole.Expert: return Permission.ExpertLogin;
                case UserRole.Service: return Permission.ServiceLogin;
                case UserRole.Developer: return Permission.DeveloperLogin;
            }

            throw new ModelApiDataException($"User role enum conversion not implemented for {userRole}!");
        }

        private static UserRole ConvertToDto(Permission permission)
        {
            // The reverse of the role mapping. Permissions that are not login roles, such as
            // Nobody or ForceValues, throw ModelApiDataException.
            switch (permission)
            {
                case Permission.CustomerLogin: return UserRole.Customer;
                case Permission.ExpertLogin: return UserRole.Expert;
                case Permission.ServiceLogin: return UserRole.Service;
                case Permission.DeveloperLogin: return UserRole.Developer;
            }

            throw new ModelApiDataException($"User role enum conversion not implemented for {permission}!");
        }

        private static IBaseModel BuildChangeUserRolePayload(LoginCredentials credentials)
        {
            // The type check also covers direct calls; the cast below assumes it has passed.
            if (credentials.Type != LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn)
            {
                throw new InvalidOperationException($"Cannot call this method with credentials of type '{credentials.Type}'!");
            }

            var changePermissionCredentials = (ChangePermissionAlreadyLoggedInCredentials) credentials;
            // Only the requested permission is sent, as a UserRole DTO with a fresh Id.
            var userRoleDto = ConvertToDto(changePermissionCredentials.RequestedPermission);

            return new UserRoleDto
            {
                Id = GetNewModelId(),
                UserRole = userRoleDto
            };
        }

        /// <summary>
        /// Reads all value descriptors from the provided UI structure and returns the ones which contain
        /// customer key/value pairs.
        /// </summary>
        /// <param name="uiStructure"></param>
        /// <returns></returns>
        private IEnumerable<IValueDescriptor> GetCustomerDataProperties(UiStructure uiStructure)
        {
            // find all values relevant for customer data/customer login
            return
                uiStructure
                    .GetAllComponents()
                    .SelectMany(x => x.GetAllValueDescriptors())
                    .Where(x => x.Id != null && UserDataPropertyRegex().IsMatch(x.Id));
        }

        #endregion
    }
}
