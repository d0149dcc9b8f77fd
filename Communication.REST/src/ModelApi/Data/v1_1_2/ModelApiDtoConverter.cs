/*
 * Translates between the version 1.1.2 model API wire format and the application's value,
 * component, user, error and file objects. ParseUiStructureJson is the central path. It
 * deserializes the UI template, builds value descriptors and menu trees per component, parses the
 * initial values and extracts the facility ID. Only on success does it publish the
 * protocol-ID-to-full-name map in ProtocolValueIdToNameMapping. ToBaseModel, ToValueProperties and
 * GetDynamicValueIds look IDs up in that map, so they need a completed parse first. The
 * _isParsingComponentWithForcableValues flag changes how manual descriptors are built, so parses
 * on one instance must not overlap.
 */
using System.Collections;
using System.Globalization;
using System.IO;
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
using Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb;
using Communication.REST.ModelApi.Data.v1_1_2.Generated.UiStructure;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.State;
using Communication.REST.Utils;
using Communication.REST.Utils.Json;
using log4net;
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Component = Communication.Common.Api.Requests.Components.Component;
using File = Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb.File;
using FileInfo = Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb.FileInfo;
using FileExportMetaData = Communication.REST.ModelApi.Data.Shared.Dto.FileExportMetaData;
using TimeFrame = Communication.Common.Api.Requests.TimeFrame;
using ValueCategory = Communication.Common.Values.ValueCategory;
using ValueItem = Communication.REST.ModelApi.Data.v1_1_2.Generated.UiStructure.ValueItem;
using Point = Communication.Common.Values.Concrete.Point;
using Version = System.Version;

namespace Communication.REST.ModelApi.Data.v1_1_2
{
    /// <summary>
    ///     Takes care of parsing and creating DTOs.
    /// </summary>
    internal partial class ModelApiDtoConverter : AbstractTemplateParser, IModelApiDtoConverter, IProtocolValueIdExchange
    {
        /// <summary>
        /// UpdateCustomerProperties matches these suffixes with EndsWith, but only against
        /// descriptor IDs that already passed UserDataPropertyRegex. An ID such as
        /// "System.0.userInformationDataOperatorCity" therefore lands in the city field. Other IDs
        /// that merely end in "City" are never considered.
        /// </summary>
        private const string USER_DATA_PROPERTY_USER_FIRST_NAME_SUFFIX = "FirstName";
        private const string USER_DATA_PROPERTY_USER_LAST_NAME_SUFFIX = "LastName";
        private const string USER_DATA_PROPERTY_USER_STREET_SUFFIX = "Street";
        private const string USER_DATA_PROPERTY_USER_POSTAL_CODE_SUFFIX = "PostalCode";
        private const string USER_DATA_PROPERTY_USER_POSTAL_CITY_SUFFIX = "City";
        private const string USER_DATA_PROPERTY_USER_CUSTOMER_ID_SUFFIX = "CustomerId";

        /// <summary>
        /// These three parts form the Version passed to the base constructor. VERSION_STR repeats
        /// them with underscores so the schema resource name can be built at compile time.
        /// </summary>
        private const int VERSION_MAJOR = 1;
        private const int VERSION_MINOR = 1;
        private const int VERSION_BUILD = 2;
        private const string VERSION_STR = "1_1_2";

        /// <summary>
        /// nameof yields only the last identifier, so this becomes
        /// "Communication.REST.Resources.Schema.ui-templates-v1_1_2.schema.json". If the schema
        /// file is renamed, or the namespace segments move, this constant must change with them.
        /// </summary>
        private const string UI_TEMPLATE_SCHEMA_RESOURCE =
            $"{nameof(Communication)}.{nameof(REST)}.Resources.Schema.ui-templates-v{VERSION_STR}.schema.json";

        // ReSharper disable once InconsistentNaming
        private const string COMPONENT_CAPTION_VALUE_NAME = "componentName";
        // ReSharper disable once InconsistentNaming
        private const string FACILITY_ID_VALUE_NAME = "facilityID";

        /// <summary>
        /// Set to true only for the duration of ParseHardwareComponents, and reset in its finally
        /// block. BuildManualStringSelectionValueDescriptor, BuildManualBooleanValueDescriptor and
        /// BuildManualNumberParameterDescriptor read it. While it is true they mark descriptors as
        /// overridable and require License write permission. Because it is instance state, two
        /// parses running at once on the same converter would see each other's setting.
        /// </summary>
        private bool _isParsingComponentWithForcableValues;

        /// <summary>
        ///     Creates a new instance of this class.
        /// </summary>
        /// <param name="context">The global state.</param>
        public ModelApiDtoConverter(Context context) : base(context, new Version(VERSION_MAJOR, VERSION_MINOR, VERSION_BUILD), UI_TEMPLATE_SCHEMA_RESOURCE)
        {
        }

        /// <summary>
        ///     Maps protocol value IDs to the internal UI value IDs
        /// </summary>
        public BidirectionalMap<string, string> ProtocolValueIdToNameMapping { get; private set; } = new();

        // ReSharper disable InconsistentNaming

        [System.Text.RegularExpressions.GeneratedRegex("^System\\.[0-9]\\.userInformationDataOperator")]
        private partial System.Text.RegularExpressions.Regex UserDataPropertyRegex();

        // ReSharper restore InconsistentNaming

        /// <summary>
        ///     Converts a JSON string to a BaseModel DTO.
        /// </summary>
        /// <param name="json">The BaseModel DTO as JSON string.</param>
        /// <returns>The model.</returns>
        public IBaseModel FromJson(JObject json)
        {
            // A null JObject is rejected here, before BaseModel.FromJson picks the DTO type.
            // Callers such as ParseErrorLogs and ParseExportMetaData then type-check the model
            // they get back.
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            // The concrete DTO type is chosen inside BaseModel.FromJson. This method adds nothing
            // beyond the null guard.
            return BaseModel.FromJson(json);
        }

        /// <summary>
        ///     Returns the numeric command code for the specified command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>The integer code to use on the wire.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetCommandCode(ModelApiCommand command)
        {
            // A plain enum cast, so the wire code is the enum's numeric value. Renumbering a
            // ModelApiCommand member changes what is sent.
            return (int)command;
        }

        /// <summary>
        ///     Returns the numeric command code for the specified command.
        /// </summary>
        /// <param name="commandCode">The command code.</param>
        /// <returns>The command.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModelApiCommand GetCommand(int commandCode)
        {
            // The cast is unchecked. An unknown code becomes an unnamed ModelApiCommand value
            // instead of causing an exception, so callers must handle values outside the declared
            // members.
            return (ModelApiCommand)commandCode;
        }

        /// <summary>
        ///     Returns a instance of the <see cref="ModelApiEvent" />.
        /// </summary>
        /// <param name="eventCode">The event code</param>
        /// <param name="eventTimestamp">The event timestamp.</param>
        /// <param name="payload">The payload.</param>
        /// <returns>The instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ModelApiEvent GetEvent(int eventCode, DateTime eventTimestamp, IReadOnlyList<IBaseModel> payload)
        {
            // The event code is cast the same unchecked way. The payload list is handed to the
            // event as given.
            return new ModelApiEvent((ModelApiEventCode)eventCode, eventTimestamp, payload);
        }

        /// <summary>
        ///     Creates a file payload for file uploads.
        /// </summary>
        /// <param name="fileBytes">The file content as <see cref="byte"/>[].</param>
        /// <param name="fileName">The file name.</param>
        /// <returns>The DTO.</returns>
        public IBaseModel ToFilePayload(byte[] fileBytes, string fileName)
        {
            // EncodeFileContentBytes always uses Base64 here. A null array yields empty content
            // with FileSize 0 instead of throwing.
            var file = EncodeFileContentBytes(fileBytes);
            // The encoder leaves FileName empty, so the name is set afterwards, and a null name is
            // stored as an empty string.
            file.FileInfo.FileName = fileName ?? string.Empty;
            return file;
        }

        /// <summary>
        ///     Retrieves the boiler type for the specified product code.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns>The boiler type or the default boiler type if the product code is unknown.</returns>
        public BoilerType GetBoilerType(int productCode)
        {
            // Enum.IsDefined filters out codes with no ProductCode member, so unknown hardware
            // falls back to default(BoilerType) without a lookup.
            if (Enum.IsDefined(typeof(ProductCode), productCode))
            {
                // -1 is a defined ProductCode member, yet it is answered with the default before
                // BoilerTypeInfo is consulted.
                if (productCode == -1)
                {
                    return default;
                }

                // Only defined codes other than -1 reach the lookup, and only the BaseType of the
                // returned info is used.
                return BoilerTypeInfo.FromLtc5000ProductCode(productCode).BaseType;
            }

            return default;
        }

        /// <summary>
        ///     Creates the payload for a language file request.
        /// </summary>
        /// <param name="language">The requested language.</param>
        /// <returns>The DTO.</returns>
        public IBaseModel ToLanguageFileRequestPayload(Common.Data.Language language)
        {
            // ConvertToDto throws InvalidOperationException for Language.Unknown and
            // ModelApiDataException for unmapped languages. Both propagate to the caller
            // unchanged.
            var languageCode = ConvertToDto(language);
            // Each request gets a fresh GUID as model ID from GetNewModelId, so two requests for
            // the same language still differ.
            return new Generated.Pdb.Language {Id = GetNewModelId(), LanguageCode = languageCode};
        }

        /// <summary>
        ///     Converts a UI template to a list of UI components.
        /// </summary>
        /// <param name="uiStructure">The UI template.</param>
        /// <param name="valuesTimestamp">The values timestamp.</param>
        /// <param name="languageFile">The language file.</param>
        /// <returns>The UI components.</returns>
        /// <exception cref="ArgumentException">If <paramref name="uiStructure" /> was <c>null</c> or empty.</exception>
        /// <exception cref="ModelApiDataException">
        ///     If the <paramref name="uiStructure" /> could not be parsed or a value mapping failed.
        /// </exception>
        public override UiStructure ParseUiStructureJson(JObject uiStructure, DateTime valuesTimestamp,
            IReadOnlyDictionary<TextId, string> languageFile)
        {
            // Only a null template is rejected here. Content problems surface from the
            // deserialization and parsing steps below.
            if (uiStructure == null)
            {
                throw new ArgumentException("Provided UI template was null or empty!");
            }

            // Parse the jsonObject to the corresponding DTO. (This is where our JSON schema breaking changes, if any, are going to happen)
            Twin_Visu twinVisu;
            try
            {
                // Json.NET maps the whole template onto the generated Twin_Visu DTO. A null result
                // is turned into a TemplateParserException, so callers only ever see that
                // exception type from this step.
                twinVisu = uiStructure.ToObject<Twin_Visu>();
                if (twinVisu == null)
                {
                    throw new TemplateParserException("Failed to deserialize UI template to 'Twin'. Result was null.");
                }
            }
            catch (TemplateParserException)
            {
                // Rethrown unchanged so the null-result exception above is not wrapped a second
                // time by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other deserialization failure, for example a type mismatch reported by
                // Json.NET, is wrapped with the original as inner exception.
                throw new TemplateParserException("Failed to deserialize UI template to 'Twin'.", ex);
            }

            // This is only a capacity hint for the ID map. With 500 facility values the map starts
            // at 500 entries. Without FacilityValues it uses the hardware value count, and with
            // neither it uses 0.
            var parsedValueCount =
                twinVisu.FacilityValues?.Values?.Count ?? twinVisu.FacilityHardwareValues?.Values?.Count ?? 0;
            // This map receives protocol _Id to FullName pairs from BuildValueDescriptors. It
            // stays local until the very end, so a parse that throws leaves the previously
            // published mapping in place.
            var idToNameMapping = new BidirectionalMap<string, string>(parsedValueCount);

            // This must run before TryProcessSystemComponent, because it supplies the first System
            // component and its descriptors. It also resets the forcable flag to false for the
            // regular components.
            var uiComponents = ParseComponents(twinVisu.FacilityConfiguration, idToNameMapping, out Generated.UiStructure.Component systemComponent,
                out IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, out var configParserSummary);
            // Values are keyed by their trimmed FullName, the same key used for descriptor IDs,
            // which lets captions and the facility ID be matched to them. Individual bad values
            // are counted and logged rather than thrown.
            var initialValues = ParseInitialValues(twinVisu.FacilityValues, valuesTimestamp, out var valueParserSummary);

            // A missing system component, a missing facility ID descriptor or a missing facility
            // ID value makes the whole template unusable, so this is fatal.
            if (!TryProcessSystemComponent(systemComponent, systemComponentValueDescriptors, initialValues, out var facilityId))
            {
                var msg = $"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] Failed to process the system component.";
                Logger.Fatal(msg);
                throw new TemplateParserException(msg);
            }

            // These stay null when the template has no hardware section. The ??= lines below
            // replace them with empty collections.
            IReadOnlyList<Component> hardwareComponents = null;
            IReadOnlyDictionary<string, IValue> hardwareInitialValues = null;
            var hardwareConfigParserSummary = (string)null;
            var hardwareValueParserSummary = (string)null;

            // Both hardware sections must be present. A configuration without values, or values
            // without configuration, is ignored entirely.
            if (twinVisu.FacilityHardwareConfiguration != null && twinVisu.FacilityHardwareValues != null)
            {
                // Hardware descriptors share the same ID map as the regular ones. A protocol ID
                // already used by a regular value is therefore a duplicate; that descriptor is
                // dropped and counted, not fatal.
                hardwareComponents = ParseHardwareComponents(twinVisu.FacilityHardwareConfiguration, idToNameMapping,
                    out hardwareConfigParserSummary);
                // The same timestamp is used for regular and hardware values, so all initial
                // values carry one snapshot time.
                hardwareInitialValues = ParseInitialValues(twinVisu.FacilityHardwareValues, valuesTimestamp,
                    out hardwareValueParserSummary);
            }

            // Empty replacements let UpdateComponentCaptions and the value merge below run without
            // null checks.
            hardwareComponents ??= Array.Empty<Component>();
            hardwareInitialValues ??= new Dictionary<string, IValue>(0);

            // Captions are resolved only now, because a component's caption may be overridden by
            // the initial TextValue of its caption descriptor.
            UpdateComponentCaptions(uiComponents, initialValues, languageFile);
            UpdateComponentCaptions(hardwareComponents, hardwareInitialValues, languageFile);

            // A template that yields no components at all is treated as a failed parse even if
            // every earlier step succeeded.
            if (uiComponents == null || uiComponents.Count == 0)
            {
                var msg = "Parsing the UI templated failed! Result was null or empty.";
                Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] {msg}");
                throw new TemplateParserException(msg);
            }

            // Only the two raw configuration sections are hashed, not the values. The hash changes
            // when the structure changes, not when live values do.
            var hasher = new HashUtil();
            hasher.Digest(uiStructure[nameof(Twin_Visu.FacilityConfiguration)]);
            hasher.Digest(uiStructure[nameof(Twin_Visu.FacilityHardwareConfiguration)]);
            var hash = hasher.GetHash();

            // The summary exists only for the debug log. Summaries that stay null when hardware is
            // absent append nothing.
            var summary = new StringBuilder();
            summary.AppendLine()
                .AppendLine("---------------------------------------------------------")
                .AppendLine("Configuration Hash: " + hash)
                .AppendLine("FacilityValues:").Append(valueParserSummary)
                .AppendLine("FacilityConfiguration:").Append(configParserSummary)
                .AppendLine("FacilityHardwareValues:").Append(hardwareValueParserSummary)
                .AppendLine("FacilityHardwareConfiguration:").Append(hardwareConfigParserSummary)
                .AppendLine("---------------------------------------------------------");
            Logger.Debug($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseUiStructureJson)}] UI template parser summary:{summary}");

            // Both value sets are concatenated as a list, so a value ID present in both the
            // regular and the hardware values would appear twice.
            var values = new List<IValue>(initialValues.Count + hardwareInitialValues.Count);
            values.AddRange(initialValues.Values);
            values.AddRange(hardwareInitialValues.Values);

            var uiStructureResult = new UiStructure(facilityId, uiComponents, hardwareComponents, hash, values, valuesTimestamp);
            // The map is trimmed and then published last, after every step that can throw, so
            // readers never see a half-built mapping.
            idToNameMapping.TrimExcess();
            ProtocolValueIdToNameMapping = idToNameMapping;

            return uiStructureResult;
        }

        /// <summary>
        ///     Retrieves the dynamic value IDs for the specified value names issueing an error message if the dynamic ID could not
        ///     be found.
        /// </summary>
        /// <param name="valueNames">The value names to retrieve the result for.</param>
        /// <returns>The list of retrieved dynamic value IDs. The list can contain <c>null</c>.</returns>
        public List<string> GetDynamicValueIds(IEnumerable<string> valueNames)
        {
            // The result keeps input order but can be shorter than the input. For names A, B and C
            // where B is unmapped, it returns the IDs for A and C and logs B.
            var result = new List<string>();
            // Reverse looks up by full name to get the protocol ID. Before the first successful
            // parse the map is empty, so every name is logged as missing.
            var reverseLookup = ProtocolValueIdToNameMapping.Reverse;

            foreach (var valueName in valueNames)
            {
                if (reverseLookup.TryGet(valueName, out var dynId))
                {
                    result.Add(dynId);
                }
                else
                {
                    Logger.Error($"[{nameof(IModelApiDtoConverter)}.{nameof(GetDynamicValueIds)}] Failed to find dynamic value ID for: {valueName}");
                }
            }

            return result;
        }

        /// <summary>
        ///     Converts the ModelChangesMessage to a list of updated values.
        /// </summary>
        /// <param name="modelChanges">The model change message.</param>
        /// <returns>The list of updated values.</returns>
        /// <exception cref="ModelApiDataException">
        ///     If the value description found hints to a non-existing/unimplemented value
        ///     type.
        /// </exception>
        public IEnumerable<IValue> ParseValueUpdates(IEnumerable<ModelChangesMessage.ModelChange> modelChanges)
        {
            // This is an iterator, so nothing runs until the result is enumerated. A null input
            // simply yields an empty sequence.
            if (modelChanges == null)
            {
                yield break;
            }

            foreach (var modelChange in modelChanges)
            {
                // The type check sits outside the try block. A model change that is not a
                // SimpleBaseModelJsonDto therefore ends the enumeration with an exception instead
                // of being skipped.
                var json = modelChange.Model.EnsureTypeAndNotNull<SimpleBaseModelJsonDto>().Json;

                IValue value;
                try
                {
                    // Each change carries one ValueItem JSON, the same shape as the initial values
                    // in the template, so it goes through the same ParseUiValueItem path.
                    var facilityValue = json.ToObject<ValueItem>();
                    if (facilityValue == null)
                    {
                        Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseValueUpdates)}] DTO was null. JSON:\n{json.ToString(Formatting.Indented)}");
                        // A JSON that deserializes to null is logged and skipped without producing
                        // a value.
                        continue;
                    }

                    // Each change is stamped with its own change timestamp, not the template's
                    // snapshot time. ParseUiValueItem returns null for ignored types.
                    value = ParseUiValueItem(facilityValue, modelChange.Timestamp);
                }
                catch (Exception ex)
                {
                    // Any parse failure, including an unknown value type, is logged and the item
                    // dropped, so one bad update does not stop the rest.
                    value = null;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseValueUpdates)}] Failed to parse value update.", ex);
                }

                if (value != null)
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        ///     Converts a <see cref="IBaseModel" /> containing the language file to a dictionary containing
        ///     <see cref="TextId" />s and translations.
        /// </summary>
        /// <param name="baseModel">The model.</param>
        /// <returns>The dictionary containing the TextIds and the corresponding string.</returns>
        public IReadOnlyDictionary<TextId, string> ToLanguageFile(IBaseModel baseModel)
        {
            // The language file arrives as a File DTO. Its Base64 content is decoded to bytes,
            // read as UTF-8 and then parsed by the string overload.
            var encData = DecodeFileContent(baseModel.EnsureTypeAndNotNull<File>());
            return ToLanguageFile(encData);
        }

        /// <inheritdoc />
        public override IReadOnlyDictionary<TextId, string> ToLanguageFile(string languageFileJson)
        {
            // JObject.Parse throws a JsonReaderException for malformed JSON; that exception is not
            // caught here.
            var json = JObject.Parse(languageFileJson);

            // Translations must sit under a top-level "values" object. Any other layout is
            // rejected with ModelApiDataException.
            var values = json.Value<JObject>("values");
            if (values == null)
            {
                throw new ModelApiDataException("Failed to find JObject 'values' in the language file.");
            }

            // The properties are copied to a list first so the dictionary can be sized from the
            // source count.
            var members = values.Children<JProperty>().ToList();
            var contentDictionary = new Dictionary<TextId, string>(values.Count);
            foreach (var prop in members)
            {
                if (prop == null)
                {
                    continue;
                }

                // Property names become TextIds as they are, and each value is taken as the
                // token's string form.
                var key = new TextId(prop.Name);
                var value = prop.Value.ToString();

                // Replace {} with {componentIndex} to make it compatible to our code
                if (value.Contains("{}", StringComparison.Ordinal))
                {
                    // For example "Heating circuit {}" becomes "Heating circuit {componentIndex}".
                    // That matches the placeholder key ParseComponentsInternal fills with each
                    // component's index.
                    value = value.Replace("{}", "{componentIndex}", StringComparison.Ordinal);
                }

                // On a duplicate key the first translation is kept and the later one is only
                // logged.
                if (!contentDictionary.TryAdd(key, value))
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ToLanguageFile)}] Duplicate key found. " +
                                $"Key={prop.Name}");
                }
            }

            return contentDictionary;
        }

        /// <summary>
        ///     Generates a JSON string for the change user request.
        /// </summary>
        /// <param name="credentials">
        ///     The login credentials as <see cref="LicenseFileCredentials" />,
        ///     <see cref="LicenseAsContentCredentials" />, or <see cref="ChangePermissionAlreadyLoggedInCredentials" />.
        /// </param>
        /// <returns>The DTO.</returns>
        /// <exception cref="NotSupportedException">If the provided credentials are currently note supported by this version.</exception>
        public IBaseModel ToChangeUserRequestPayload(LoginCredentials credentials)
        {
            // The switch is on the nullable type. Null credentials fall through to the default
            // branch and throw NotSupportedException with an empty type in the message.
            switch (credentials?.Type)
            {
                case LoginCredentials.CredentialsType.License:
                    // License credentials become a File payload carrying the license content.
                    // BuildLicenseFilePayload casts them to LicenseCredentialsBase, so they must
                    // derive from it.
                    return BuildLicenseFilePayload(credentials);

                case LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn:
                    // An already logged-in user asking for a different permission gets a
                    // UserRoleDto payload instead of a file.
                    return BuildChangeUserRolePayload(credentials);

                default:
                    throw new NotSupportedException($"Credentials of type '{credentials?.Type}' are not supported by this version.");
            }
        }

        /// <summary>
        ///     Creates a user from the specified base model.
        /// </summary>
        /// <param name="baseModel">The base model containing the user as <see cref="LicenseFileData" />.</param>
        /// <returns>The user instance.</returns>
        /// <exception cref="ModelApiDataException">
        ///     If the type specified by <paramref name="baseModel" /> is not supported by
        ///     this version.
        /// </exception>
        public User ToUser(IBaseModel baseModel)
        {
            return ConvertToBo(baseModel.EnsureTypeAndNotNull<LicenseFileData>());
        }

        /// <summary>
        ///     Get the login result for the provided base model.
        /// </summary>
        /// <param name="baseModel">The LicenseFileData base model.</param>
        /// <returns>The <see cref="LoginFailureReason" />.</returns>
        /// <exception cref="ModelApiDataException">
        ///     If the implementation for the provided <paramref name="baseModel" /> is not
        ///     implemented/defined.
        /// </exception>
        public LoginFailureReason GetLoginStatus(IBaseModel baseModel)
        {
            // EnsureTypeAndNotNull rejects a null model or one that is not LicenseFileData before
            // the reason is read.
            var licenseImportResult = baseModel.EnsureTypeAndNotNull<LicenseFileData>();
            LoginFailureReason loginStatus;
            // Each listed reason maps to exactly one failure reason. A reason not listed here
            // reaches the default branch and throws, so this switch must be extended together with
            // LicenseInvalidReason.
            switch (licenseImportResult.InvalidReason)
            {
                case LicenseInvalidReason.None:
                    // A reason of None counts as success only when IsValid is also true. None with
                    // IsValid false is reported as Unknown.
                    loginStatus = licenseImportResult.IsValid ? LoginFailureReason.None : LoginFailureReason.Unknown;
                    break;
                case LicenseInvalidReason.InvalidLicenseContent:
                    loginStatus = LoginFailureReason.InvalidCredentialsContent;
                    break;
                case LicenseInvalidReason.NotValidYet:
                    loginStatus = LoginFailureReason.LicenseNotYetValid;
                    break;
                case LicenseInvalidReason.Expired:
                    loginStatus = LoginFailureReason.LicenseExpired;
                    break;
                case LicenseInvalidReason.InvalidCertificate:
                    loginStatus = LoginFailureReason.InvalidCertificate;
                    break;
                case LicenseInvalidReason.NoRootCA:
                    loginStatus = LoginFailureReason.NoRootCaFound;
                    break;
                case LicenseInvalidReason.InvalidSignature:
                    loginStatus = LoginFailureReason.InvalidSignature;
                    break;
                case LicenseInvalidReason.Usb:
                    loginStatus = LoginFailureReason.Usb;
                    break;
                case LicenseInvalidReason.InternalError:
                    loginStatus = LoginFailureReason.Usb;
                    break;
                // An empty reason carries no detail, so it is reported as Unknown.
                case LicenseInvalidReason.Empty:
                    loginStatus = LoginFailureReason.Unknown;
                    break;
                default:
                    throw new ModelApiDataException($"Mapping for '{licenseImportResult.InvalidReason}' is not implemented!");
            }

            return loginStatus;
        }

        /// <summary>
        ///     Converts a <see cref="IValue" /> to a <see cref="IBaseModel" />.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns>The DTO.</returns>
        public IEnumerable<IBaseModel> ToBaseModel(IValue value)
        {
            // Because this method is an iterator, the null check and every exception below only
            // fire once the result is enumerated.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Only schedules and point arrays are sent as full models. Every other value type must
            // go through ToValueProperties instead.
            switch (value)
            {
                case TimeScheduleValue timeScheduleValue:
                {
                    // The schedule DTO gets its own GUID, separate from the wrapping value model,
                    // and the list is sized to the frame count.
                    var scheduleDto = new Generated.Pdb.TimeSchedule
                    {
                        Id = GetNewModelId(),
                        TimeFrames = new List<Generated.Pdb.TimeFrame>(timeScheduleValue.Value.Count)
                    };
                    foreach (TimeFrame tf in timeScheduleValue.Value)
                    {
                        // Each frame is converted with ConvertToDto(TimeFrame), which splits total
                        // minutes into hour and minute for both ends.
                        var tfDto = ConvertToDto(tf);
                        scheduleDto.TimeFrames.Add(tfDto);
                    }

                    // Id is the protocol ID from the reverse lookup, and FullName is the
                    // application's value ID. GetDynamicValueId throws ArgumentException if the
                    // value was not part of the last parsed template.
                    yield return new UiTimeScheduleValue
                    {
                        Editable = timeScheduleValue.IsEditable,
                        FullName = value.Id,
                        Id = GetDynamicValueId(value),
                        Type = nameof(TimeScheduleValue),
                        Value = scheduleDto
                    };
                    break;
                }

                case PointArrayValue pointArrayValue:
                {
                    // Every point gets its own GUID model ID. The points keep their order from the
                    // value.
                    var pointValues = pointArrayValue.Value.Select(p => new UiPointValue {Id = GetNewModelId(), X = p.X, Y = p.Y}).ToList();
                    yield return new UiPointArrayValue
                    {
                        FullName = pointArrayValue.Id,
                        Id = GetDynamicValueId(pointArrayValue),
                        Value = new UiPointValues {Id = GetNewModelId(), Points = pointValues},
                        Type = nameof(PointArrayValue),
                        Editable = pointArrayValue.IsEditable
                    };
                    break;
                }

                default:
                    // Any other value type throws NotSupportedException when enumerated.
                    throw new NotSupportedException($"Method not implemented for value of type '{value.GetType().Name}'");
            }
        }

        /// <summary>
        ///     Converts a <see cref="IValue"/> to a list of <see cref="PropertyValue"/>s.
        /// </summary>
        /// <param name="value">
        ///     The value to convert. Must be a manually manipulated value. Does not work for read-only OM value or
        ///     other value types!
        /// </param>
        /// <returns>The list of properties regarding the provided value.</returns>
        public IEnumerable<PropertyValue> ToValueProperties(IValue value)
        {
            // ToValueProperties is not an iterator, so a null value throws immediately. The
            // sequences returned from GetManualValueProperties are still evaluated lazily.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Ensure that the retrieved ID will form a valid URL inside our REST protocol
            var dynamicValueId = GetDynamicValueId(value);
            // A switch takes the first matching case, so a value that matches several patterns is
            // handled by the earliest one. More specific value types must stay above the types
            // they extend.
            switch (value)
            {
                case TargetPositionManualFloatValue directionalManual:
                    // For a target-position value in manual mode with direction Up this yields
                    // ManualDirection 2, then OperationMode 1, with no ManualValue. With direction
                    // None it also yields ManualValue. In automatic mode it yields only
                    // OperationMode 0.
                    return GetManualValueProperties(dynamicValueId, directionalManual.Mode, directionalManual.ManualValue,
                        () => GetDirectionPropertyValue(dynamicValueId, directionalManual.ManualDirection).Yield(),
                        directionalManual.ManualDirection == ManualValueDirectionMode.None);

                case DirectionalManualFloatValue directionalManual:
                    // The manual value is never sent for directional values. Manual mode yields
                    // ManualDirection followed by OperationMode 1, and automatic mode yields
                    // OperationMode 0.
                    return GetManualValueProperties(dynamicValueId, directionalManual.Mode, directionalManual.ManualValue,
                        () => GetDirectionPropertyValue(dynamicValueId, directionalManual.ManualDirection).Yield(), false);

                case ManualFloatValue manualFloatValue:
                    // Automatic mode yields only OperationMode 0. Manual mode yields OperationMode
                    // 1 followed by ManualValue.
                    return GetManualValueProperties(dynamicValueId, manualFloatValue.Mode, manualFloatValue.ManualValue);

                case LimitedFloatValue limitedFloatValue:
                    // Limited values send only the plain "Value" property; their bounds are not
                    // sent back.
                    return new PropertyValue(dynamicValueId, "Value", limitedFloatValue.Value).Yield();

                case FloatValue floatValue:
                    return new PropertyValue(dynamicValueId, "Value", floatValue.Value).Yield();

                case IntValue intValue:
                    return new PropertyValue(dynamicValueId, "Value", intValue.Value).Yield();

                case UnsignedIntValue unsignedIntValue:
                    return new PropertyValue(dynamicValueId, "Value", unsignedIntValue.Value).Yield();

                case BooleanValue booleanValue:
                    return new PropertyValue(dynamicValueId, "Value", booleanValue.Value).Yield();

                case DigitalValue digitalValue:
                    // A digital value is written through the same mode/manual-value pair, with the
                    // on/off state as the manual value. The automatic state itself is never sent.
                    return GetManualValueProperties(dynamicValueId, digitalValue.Value.mode, digitalValue.Value.IsTurnedOn);

                case TextValue textValue:
                    return new PropertyValue(dynamicValueId, "Value", textValue.Value).Yield();

                case StringValue stringValue:
                    return new PropertyValue(dynamicValueId, "Value", stringValue.Value).Yield();

                case ManualStringSelectionValue manualStringSelectionValue:
                    // The manual selection key is sent only in manual mode. In automatic mode just
                    // OperationMode 0 is emitted.
                    return GetManualValueProperties(dynamicValueId, manualStringSelectionValue.Mode, manualStringSelectionValue.ManualValue);

                case StringSelectionValue stringSelectionValue:
                    return new PropertyValue(dynamicValueId, "Value", stringSelectionValue.Value).Yield();

                case DateTimeValue dateTimeValue:
                    // Always use UTC date time and ISO representation for external communication.
                    return new PropertyValue(dynamicValueId, "Value", dateTimeValue.Value.ToUniversalTime().ToString("O")).Yield();

                default:
                    // Any other value type is rejected with NotSupportedException.
                    throw new NotSupportedException($"Method not implemented for value of type '{value.GetType().Name}'");
            }
        }

        /// <summary>
        ///     Converts a manual value into a PropertyValues array containing the value and/or the mode.
        /// </summary>
        /// <param name="valueId">The value ID.</param>
        /// <param name="mode">The <see cref="ValueMode" />.</param>
        /// <param name="manualValue">The manual value.</param>
        /// <returns>The PropertyValue array.</returns>
        private static IEnumerable<PropertyValue> GetManualValueProperties(string valueId, ValueMode mode, object manualValue)
        {
            // This is an iterator, so a ValueMode other than Automatic or Manual throws only when
            // the sequence is enumerated.
            switch (mode)
            {
                case ValueMode.Automatic:
                    // The wire encodes the mode as 0 for automatic and 1 for manual.
                    // BuildManualBoolValue, BuildManualNumberValue and BuildManualStringListValue
                    // decode the same numbers.
                    yield return new PropertyValue(valueId, "OperationMode", 0);
                    break;

                case ValueMode.Manual:
                    yield return new PropertyValue(valueId, "OperationMode", 1);
                    yield return new PropertyValue(valueId, "ManualValue", manualValue);
                    break;
                default:
                    throw new InvalidOperationException("Value mode not implemented!");
            }
        }

        /// <summary>
        ///     Converts a manual value into a PropertyValues array containing the value and/or the mode.
        /// </summary>
        /// <param name="valueId">The value ID.</param>
        /// <param name="mode">The <see cref="ValueMode" />.</param>
        /// <param name="manualValue">The manual value.</param>
        /// <param name="additionalManualProperties">Additional properties for <see cref="ValueMode.Manual" />.</param>
        /// <param name="includeManualValue">
        ///     If true the manual value is always included (in every value mode).
        ///     If false the manual value will only be included in manual mode.
        /// </param>
        /// <returns>A collection of properties.</returns>
        private static IEnumerable<PropertyValue> GetManualValueProperties(string valueId, ValueMode mode, object manualValue,
            Func<IEnumerable<PropertyValue>> additionalManualProperties, bool includeManualValue = true)
        {
            // The extra properties are produced only in manual mode and come before the mode
            // properties. The delegate is invoked only then, so automatic mode never builds them.
            if (mode == ValueMode.Manual)
            {
                foreach (var pv in additionalManualProperties())
                {
                    yield return pv;
                }
            }

            foreach (var pv in GetManualValueProperties(valueId, mode, manualValue))
            {
                // This filter drops only ManualValue. OperationMode always passes, so
                // includeManualValue false still sends the mode.
                if (includeManualValue || pv.PropertyName != "ManualValue")
                {
                    yield return pv;
                }
            }
        }

        /// <summary>
        ///     Retrieves the direction property value (int).
        /// </summary>
        /// <param name="valueId">The dynamic ID of the value.</param>
        /// <param name="manualDirection">The manual direction.</param>
        /// <returns>The direction property.</returns>
        private static PropertyValue GetDirectionPropertyValue(string valueId, ManualValueDirectionMode manualDirection)
        {
            // 0 to 3 encode Any, Down, Up and None. BuildDirectionalManualNumberValue decodes the
            // same numbers, so both switches must change together.
            int type;
            switch (manualDirection)
            {
                case ManualValueDirectionMode.Any:
                    type = 0;
                    break;

                case ManualValueDirectionMode.Down:
                    type = 1;
                    break;

                case ManualValueDirectionMode.Up:
                    type = 2;
                    break;

                case ManualValueDirectionMode.None:
                    type = 3;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(manualDirection), manualDirection,
                        $"{nameof(ManualValueDirectionMode)} {manualDirection} not implemented!");
            }

            return new PropertyValue(valueId, "ManualDirection", type);
        }

        /// <summary>
        ///     Maps a value to its ID (if possible) and returns the dynamic value ID.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="caller">The calling member name.</param>
        /// <returns>The dynamic value ID.</returns>
        /// <exception cref="ArgumentException">If the static value ID could not be mapped to a dynamic ID.</exception>
        private string GetDynamicValueId(IValue value, [CallerMemberName] string caller = null)
        {
            // The reverse side maps the application's value ID (the template FullName) to the
            // protocol ID. CallerMemberName puts the public entry point into the log line.
            if (!ProtocolValueIdToNameMapping.Reverse.TryGet(value.Id, out var valueId))
            {
                Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{caller}] Could not find dynamic ID for '{value.Id}'");
                throw new ArgumentException("Could not find dynamic ID for '" + value.Id + "'");
            }

            return valueId;
        }

        /// <summary>
        /// Parses language error logs as received from the language API.
        /// </summary>
        /// <param name="errorLogsJson">
        ///     The error logs as JSON.
        ///     <para>
        ///         Expected format:
        ///         {
        ///         "_Dty": "ErrorHistory",
        ///         "_Id": 1,
        ///         "ErrorHistoryEntries": [
        ///         {
        ///         "Error": {
        ///         "_Dty": "Error",
        ///         "_Id": 2,
        ///         "ErrorKey": {
        ///         "_Dty": "ErrorKey",
        ///         "_Id": 3,
        ///         "ErrorGroup": "Component",
        ///         "ErrorId": 111,
        ///         "ErrorOrigin": "System.0.Boiler.1"
        ///         },
        ///         "ErrorSeverity": "Error",
        ///         "TimeStamp": 1719398843,
        ///         "IsSolved": false,
        ///         "IsAcknowledged": false,
        ///         "ErrorDescription": "#text-err-boiler-sensorDefect#"
        ///         },
        ///         "TimeStamp": 1719398843,
        ///         "ErrorEvent": "Gone"
        ///         },
        ///         ],
        ///         "ErrorHistorySize": 3
        ///         }
        ///     </para>
        /// </param>
        /// <returns>The parsed error log entries.</returns>
        public override List<ErrorLogEntry> ParseErrorLogs(JObject errorLogsJson)
        {
            // Reuses FromJson and ToErrorLogs. The history size they report is not returned from
            // this method.
            var payload = FromJson(errorLogsJson);
            var errors = ToErrorLogs(payload, out var size);
            // ToErrorLogs builds a List, so the cast normally succeeds and no copy is made. ToList
            // is only used for other collection types.
            return errors as List<ErrorLogEntry> ?? errors.ToList();
        }

        /// <summary>
        ///     Creates a <see cref="ArrayRange" /> instance to request errors from the specified start to the specified end.
        /// </summary>
        /// <param name="start">The start index.</param>
        /// <param name="end">The end index.</param>
        /// <returns>The DTO.</returns>
        public IBaseModel ToGetErrorLogsPayload(int start, int end)
        {
            // Convert.ToUInt32 throws OverflowException for negative indices, so both bounds must
            // be zero or greater.
            return new ArrayRange
            {
                Id = GetNewModelId(),
                Begin = Convert.ToUInt32(start),
                End = Convert.ToUInt32(end)
            };
        }

        /// <summary>
        ///     Converts a <see cref="IBaseModel" /> containing the list of error log entries to the
        ///     corresponding <see cref="ErrorLogEntry" />s.
        /// </summary>
        /// <param name="errorLogsPayload">The <see cref="IBaseModel" /> containing an <see cref="IEnumerable{ErrorLogEntry}" />.</param>
        /// <param name="historySize">The size of the error history.</param>
        /// <returns>The collection containing the received <see cref="ErrorLogEntry" />s.</returns>
        public IReadOnlyCollection<ErrorLogEntry> ToErrorLogs(IBaseModel errorLogsPayload, out int historySize)
        {
            // The total history size is taken from the payload even when it carries fewer entries,
            // which allows callers to page through the history.
            var list = errorLogsPayload.EnsureTypeAndNotNull<ErrorHistory>();
            historySize = Convert.ToInt32(list.ErrorHistorySize);

            // An empty or missing entry list still sets historySize before returning.
            if (list.ErrorHistoryEntries == null || list.ErrorHistoryEntries.Count == 0)
            {
                // Return empty collection.
                return new List<ErrorLogEntry>(0);
            }

            var result = new List<ErrorLogEntry>(list.ErrorHistoryEntries.Count);
            foreach (var error in list.ErrorHistoryEntries)
            {
                // ConvertToBo returns null when an entry has no Error object. The log entry is
                // then built with a null error.
                var entry = ConvertToBo(error.Error);
                var errorTimestamp = error.TimeStamp;
                // The event's own timestamp is used here rather than the error's, so the same
                // error can appear with different times for different events.
                var timestamp = DateTimeEx.DateTimeFromUtcSeconds(ref errorTimestamp);
                // Each history entry carries a single event, which becomes a single flag; an
                // unknown event becomes None.
                var eventFlag = ConvertToBo(error.ErrorEvent);
                // The null-conditional lets an entry without an Error object still produce a log
                // entry.
                var descriptionTextId = TextIdTokenizer.Parse(error.Error?.ErrorDescription);
                result.Add(new ErrorLogEntry(entry, timestamp, eventFlag, descriptionTextId));
            }

            return result;
        }

        /// <summary>
        ///     Creates a payload for any error acknowledgment requests.
        /// </summary>
        /// <param name="errorKey">The error key.</param>
        /// <returns>The DTO.</returns>
        public IBaseModel ToAcknowledgeErrorPayload(ErrorEntryKey errorKey)
        {
            // The group is cast between the two enums by numeric value, so ErrorGroup members on
            // both sides must keep matching numbers.
            var key = new ErrorKey
            {
                Id = GetNewModelId(),
                ErrorGroup = (Generated.Pdb.ErrorGroup) errorKey.Group,
                ErrorId = errorKey.Id,
                ErrorOrigin = errorKey.Path
            };

            // The acknowledgement is sent as a list containing only this one key.
            return new ErrorKeyList {Id = GetNewModelId(), ErrorKeys = new List<ErrorKey>(1) {key}};
        }

        public ISystemConfiguration ToSystemConfiguration(IBaseModel configPayload)
        {
            // EnsureTypeAndNotNull rejects anything that is not a File before decoding.
            var file = configPayload.EnsureTypeAndNotNull<File>();
            // The decoded bytes are wrapped as a configuration object and the file name from the
            // DTO is carried over.
            return new IbnZipConfiguration(DecodeFileContentBytes(file)) {OriginalFileName = file?.FileInfo?.FileName};
        }

        public override FileExportMetaData ParseExportMetaData(JObject metaDataJson)
        {
            // Export metadata arrives as a generic model. Anything that is not an export metadata
            // DTO throws ArgumentException.
            var model = FromJson(metaDataJson);
            if (model is not Generated.Pdb.FileExportMetaData fileExportMetaDataDto)
            {
                throw new ArgumentException($"Cannot convert object of type '{model.GetType()}'!");
            }

            var fileExportMetaData = new FileExportMetaData
            {
                ExportTimestamp = ConvertDateTimeString(fileExportMetaDataDto.ExportTimeStamp) ?? DateTime.UnixEpoch,
                JobNumber = fileExportMetaDataDto.JobNumber,
                Customer = ConvertToBo(fileExportMetaDataDto.CustomerData),
                FacilityId = fileExportMetaDataDto.FacilityId,
                BelsaviaId = fileExportMetaDataDto.BelsaviaId
            };

            // Trend-specific fields are added only when the same model is also a
            // LiveDataLogMetaData. Otherwise the base metadata is returned.
            if (model is not LiveDataLogMetaData trendMetaData)
            {
                return fileExportMetaData;
            }

            // The trend object is built from the base metadata and then filled with the live-data
            // log fields.
            TrendFileExportMetaData trendFileExportMetaData = new(fileExportMetaData)
            {
                FormatVersion = trendMetaData.Version,
                TimestampType = ConvertTimestampType(trendMetaData.LogEntryTimestampType),
                StartTimestamp = ConvertDateTimeString(trendMetaData.StartTimeStamp) ?? DateTime.UnixEpoch,
                StopTimestamp = ConvertDateTimeString(trendMetaData.StopTimeStamp),
                IsBackup = trendMetaData.Backup,
                KeyMappings = ConvertKeyMappings(trendMetaData.KeyMapping),
                HasConfigurationChanged = trendMetaData.BackupReason?.ConfigChanged != null,
                ErrorLogEntry = BuildErrorLogEntry(trendMetaData.BackupReason?.CriticalErrorOccurred),
                FormatVersionChange = BuildDataFormatVersionChange(trendMetaData.BackupReason?.VersionChanged)
            };

            return trendFileExportMetaData;
        }

        /// <summary>
        ///     Builds an error log entry from the specified error DTO.
        /// </summary>
        /// <param name="errorDto">The error DTO.</param>
        /// <returns>The error log entry or <c>null</c> if <paramref name="errorDto" /> is <c>null</c>.</returns>
        private ErrorLogEntry BuildErrorLogEntry(Generated.Pdb.Error errorDto)
        {
            // Backup reasons without a critical error pass null, which is handed straight back.
            if (errorDto == null)
            {
                return null;
            }

            var error = ConvertToBo(errorDto);
            // Occurred is always set, and Acknowledged and Gone are added from the error's own
            // state. An acknowledged and solved error yields Occurred, Acknowledged and Gone.
            var eventFlags = ErrorLogEventFlags.Occurred;
            if (error.IsAcknowledged)
            {
                eventFlags |= ErrorLogEventFlags.Acknowledged;
            }

            if (error.IsSolved)
            {
                eventFlags |= ErrorLogEventFlags.Gone;
            }

            var descriptionTextId = TextIdTokenizer.Parse(errorDto.ErrorDescription);
            // The time comes from the converted error, which was already built from UTC seconds.
            return new ErrorLogEntry(error, error.TimeStamp.ToLocalTime(), eventFlags, descriptionTextId);
        }

        /// <summary>
        ///     Converts the version change DTO into the corresponding BO.
        /// </summary>
        /// <param name="versionChanged">The version change DTO.</param>
        /// <returns>The data format version change or <c>null</c>.</returns>
        private static DataFormatVersionChange BuildDataFormatVersionChange(VersionChange versionChanged)
        {
            // No version change in the backup reason yields null rather than an empty change
            // object.
            if (versionChanged == null)
            {
                return null;
            }

            return new DataFormatVersionChange(versionChanged.OldVersion, versionChanged.NewVersion);
        }

        /// <summary>
        ///     Converts the customer data DTO into the corresponding BO.
        /// </summary>
        /// <param name="customerData">The customer data DTO.</param>
        /// <returns>The customer information or <c>null</c>.</returns>
        private static CustomerInformation ConvertToBo(CustomerData customerData)
        {
            if (customerData == null)
            {
                return null;
            }

            var customerInformation = new CustomerInformation();
            // An invariant integer parse: "00123" yields 123, and surrounding whitespace is
            // allowed. A non-numeric ID such as "A12" leaves CustomerNumber at its default.
            if (long.TryParse(customerData.CustomerId ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out var customerNumber))
            {
                customerInformation.CustomerNumber = customerNumber;
            }

            return customerInformation;
        }

        /// <summary>
        ///     Converts the timestamp type string into the corresponding BO.
        /// </summary>
        /// <param name="timestampType">The timestamp type.</param>
        /// <returns>The timestamp type. Defaults to ISO 8601.</returns>
        private static TrendDataEntryTimestampType ConvertTimestampType(string timestampType)
        {
            // The comparison ignores case, so "UnixMs" and "UNIXMS" both select UnixMs. Null or
            // any other text selects ISO 8601.
            return timestampType?.ToLowerInvariant() == "unixms"
                ? TrendDataEntryTimestampType.UnixMs
                : TrendDataEntryTimestampType.Iso8601;
        }

        /// <summary>
        ///     Parses the specified date time string.
        /// </summary>
        /// <param name="dateTimeString">The date time string.</param>
        /// <returns>The parsed date time or <c>null</c> if it could not be parsed.</returns>
        private static DateTime? ConvertDateTimeString(string dateTimeString)
        {
            // Blank strings return null without attempting a parse.
            if (string.IsNullOrWhiteSpace(dateTimeString))
            {
                return null;
            }

            // Parsed with invariant culture. A string carrying an offset or zone marker is
            // converted to local time by DateTime.TryParse.
            if (DateTime.TryParse(dateTimeString, CultureInfo.InvariantCulture, out var dateTime))
            {
                return dateTime;
            }

            return null;
        }

        /// <summary>
        ///     Converts the key mapping DTOs into a dictionary.
        /// </summary>
        /// <param name="keyMapping">The key mapping DTOs.</param>
        /// <returns>The key mappings.</returns>
        private static IReadOnlyDictionary<int, string> ConvertKeyMappings(ICollection<LiveDataLogKeyMappingItem> keyMapping)
        {
            // A missing mapping yields an empty dictionary. ToDictionary throws ArgumentException
            // if two items share a key.
            if (keyMapping == null)
            {
                return new Dictionary<int, string>(0);
            }

            return keyMapping.ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        ///     Updates the customer related read properties in the specified <see cref="ValueReferencesCache"/>.
        /// </summary>
        /// <param name="valueReferences">The value references to update.</param>
        /// <param name="uiStructure">The UI structure containing the values.</param>
        public void UpdateCustomerProperties(ValueReferencesCache valueReferences, UiStructure uiStructure)
        {
            // A null cache or structure leaves the existing references untouched instead of
            // clearing them.
            if (valueReferences == null || uiStructure == null)
            {
                return;
            }

            // The matching descriptors are collected once, because six lookups follow and each
            // would otherwise walk the whole component tree again.
            var customerData = GetCustomerDataProperties(uiStructure).ToList();
            // No customer descriptors in this structure means all six references are cleared, so
            // none from a previous structure survive.
            if (customerData.Count == 0)
            {
                valueReferences.CustomerFirstName = null;
                valueReferences.CustomerLastName = null;
                valueReferences.CustomerAddressStreet = null;
                valueReferences.CustomerAddressPostalCode = null;
                valueReferences.CustomerAddressCity = null;
                valueReferences.CustomerId = null;
                return;
            }

            // Each field takes the first descriptor whose ID ends with its suffix. A field with no
            // match is set to null.
            valueReferences.CustomerFirstName = customerData.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_FIRST_NAME_SUFFIX));
            valueReferences.CustomerLastName = customerData.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_LAST_NAME_SUFFIX));
            valueReferences.CustomerAddressStreet = customerData.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_STREET_SUFFIX));
            valueReferences.CustomerAddressPostalCode = customerData.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_POSTAL_CODE_SUFFIX));
            valueReferences.CustomerAddressCity = customerData.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_POSTAL_CITY_SUFFIX));
            valueReferences.CustomerId = customerData.FirstOrDefault(x => x.Id.EndsWith(USER_DATA_PROPERTY_USER_CUSTOMER_ID_SUFFIX));
        }

        /// <summary>
        ///     Retrieves the value descriptors holding the customer data of the facility.
        /// </summary>
        /// <param name="uiStructure">The UI structure to retrieve the value descriptors from.</param>
        /// <returns>The customer data value descriptors.</returns>
        private IEnumerable<IValueDescriptor> GetCustomerDataProperties(UiStructure uiStructure)
        {
            // Descriptors from every component are searched. A null ID is excluded before the
            // regex runs.
            return uiStructure.GetAllComponents()
                .SelectMany(x => x.GetAllValueDescriptors())
                .Where(x => x.Id != null && UserDataPropertyRegex().IsMatch(x.Id));
        }

        /// <summary>
        ///     Gets a new Model ID.
        /// </summary>
        /// <returns>The ID.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetNewModelId()
        {
            // Each call yields a new GUID string. This is why every DTO and nested DTO built in
            // this class gets its own model ID.
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        ///     Wraps the provided content into a File container.
        /// </summary>
        /// <param name="fileContent">The file content.</param>
        /// <param name="format">The encoding format. Currently only base64 or none.</param>
        /// <returns>The file container.</returns>
        private static File EncodeFileContentBytes(byte[] fileContent, FileContentFormat format = FileContentFormat.Base64)
        {
            string fileData;
            // With null content the format check is skipped entirely. Any format is then accepted
            // and the content is empty.
            if (fileContent == null)
            {
                fileData = string.Empty;
            }
            else if (format == FileContentFormat.Base64)
            {
                // Base64 is the only format this encoder can produce; any other format with
                // non-null content throws NotSupportedException.
                fileData = Convert.ToBase64String(fileContent);
            }
            else
            {
                throw new NotSupportedException($"Format {format} not supported/implemented!");
            }

            return new File
            {
                Id = GetNewModelId(),
                FileContent = fileData,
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

        private static byte[] DecodeFileContentBytes(File fileDto)
        {
            // A null container throws ArgumentNullException.
            if (fileDto == null)
            {
                throw new ArgumentNullException(nameof(fileDto));
            }

            var containerFormat = fileDto.FileContentFormat;
            // Null content is treated as empty and decodes to an empty array rather than throwing.
            var content = fileDto.FileContent ?? string.Empty;
            if (containerFormat == FileContentFormat.Base64)
            {
                // Convert.FromBase64String throws FormatException for invalid Base64; it is not
                // caught here.
                return Convert.FromBase64String(content);
            }

            // Only Base64 containers can be decoded. Any other format throws
            // NotSupportedException.
            throw new NotSupportedException($"Format {containerFormat} not supported/implemented!");
        }

        /// <summary>
        ///     Strips the container and decodes the file content to a string.
        /// </summary>
        /// <param name="fileDto">file container.</param>
        /// <returns>decoded file content.</returns>
        private static string DecodeFileContent(File fileDto)
        {
            var fileContentBytes = DecodeFileContentBytes(fileDto);
            // The bytes are read as UTF-8, so the sender must encode text files that way.
            return System.Text.Encoding.UTF8.GetString(fileContentBytes);
        }

        /// <summary>
        ///     Converters the language to a DTO translation
        /// </summary>
        /// <param name="lang">language as BO</param>
        /// <returns>The DTO output</returns>
        /// <exception cref="ArgumentException">The value passed to <paramref name="lang">param lang</paramref> is not defined</exception>
        private static LanguageTypeUI ConvertToDto(Common.Data.Language lang)
        {
            LanguageTypeUI langCode;
            // Each defined language maps to the LanguageTypeUI member of the same name. A language
            // added to Common.Data.Language needs a case here or it reaches the default and
            // throws.
            switch (lang)
            {
                case Common.Data.Language.DE:
                    langCode = LanguageTypeUI.DE;
                    break;
                case Common.Data.Language.EN:
                    langCode = LanguageTypeUI.EN;
                    break;
                case Common.Data.Language.FR:
                    langCode = LanguageTypeUI.FR;
                    break;
                case Common.Data.Language.IT:
                    langCode = LanguageTypeUI.IT;
                    break;
                case Common.Data.Language.SL:
                    langCode = LanguageTypeUI.SL;
                    break;
                case Common.Data.Language.CS:
                    langCode = LanguageTypeUI.CS;
                    break;
                case Common.Data.Language.PL:
                    langCode = LanguageTypeUI.PL;
                    break;
                case Common.Data.Language.SV:
                    langCode = LanguageTypeUI.SV;
                    break;
                case Common.Data.Language.ES:
                    langCode = LanguageTypeUI.ES;
                    break;
                case Common.Data.Language.HU:
                    langCode = LanguageTypeUI.HU;
                    break;
                case Common.Data.Language.FI:
                    langCode = LanguageTypeUI.FI;
                    break;
                case Common.Data.Language.DA:
                    langCode = LanguageTypeUI.DA;
                    break;
                case Common.Data.Language.NL:
                    langCode = LanguageTypeUI.NL;
                    break;
                case Common.Data.Language.RU:
                    langCode = LanguageTypeUI.RU;
                    break;
                case Common.Data.Language.SR:
                    langCode = LanguageTypeUI.SR;
                    break;
                case Common.Data.Language.HR:
                    langCode = LanguageTypeUI.HR;
                    break;
                case Common.Data.Language.SK:
                    langCode = LanguageTypeUI.SK;
                    break;
                case Common.Data.Language.Unknown:
                    // Unknown is rejected separately, with InvalidOperationException, because it
                    // cannot be requested from the device.
                    throw new InvalidOperationException("Cannot use 'Default' as parameter here!");
                default:
                    throw new ModelApiDataException($"Language enum conversion not implemented for {lang}!");
            }

            return langCode;
        }

        /// <summary>
        ///     Converts the BO value of a time frame into the corresponding DTO.
        /// </summary>
        /// <param name="timeFrame">The FFC value <see cref="TimeFrame" />.</param>
        /// <returns>The DTO.</returns>
        /// <exception cref="ModelApiDataException">If the value start/end times could not be converted.</exception>
        private static Generated.Pdb.TimeFrame ConvertToDto(TimeFrame timeFrame)
        {
            // Start and end are converted independently, so a frame may span days, for example
            // from Friday evening to Monday morning.
            var startPointOfTime = ConvertToDto(timeFrame.StartDay, timeFrame.StartTotalMinutes);
            var stopPointOfTime = ConvertToDto(timeFrame.EndDay, timeFrame.EndTotalMinutes);

            return new Generated.Pdb.TimeFrame
            {
                Id = GetNewModelId(),
                StartTime = startPointOfTime,
                StopTime = stopPointOfTime
            };
        }

        /// <summary>
        ///     Converts the BO values of the specified point of time into the corresponding DTO.
        /// </summary>
        /// <param name="weekDay">The week day.</param>
        /// <param name="totalMinutes">The total minutes of the point of time.</param>
        /// <returns>The DTO.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If a specific property could not be converted.</exception>
        private static Generated.Pdb.PointOfTime ConvertToDto(DayOfWeek weekDay, int totalMinutes)
        {
            // Minutes are split by integer division: 1290 gives Hour 21 and Min 30. No range check
            // is made, so 1440 would give Hour 24 and Min 0.
            var pot = new Generated.Pdb.PointOfTime {Id = GetNewModelId(), Hour = totalMinutes / 60, Min = totalMinutes % 60};
            Weekdays parsedDay;
            // The mapping goes by member name, not numeric value. The default branch is reached
            // only for ints cast to DayOfWeek outside its members.
            switch (weekDay)
            {
                case DayOfWeek.Friday:
                    parsedDay = Weekdays.Friday;
                    break;
                case DayOfWeek.Monday:
                    parsedDay = Weekdays.Monday;
                    break;
                case DayOfWeek.Saturday:
                    parsedDay = Weekdays.Saturday;
                    break;
                case DayOfWeek.Sunday:
                    parsedDay = Weekdays.Sunday;
                    break;
                case DayOfWeek.Thursday:
                    parsedDay = Weekdays.Thursday;
                    break;
                case DayOfWeek.Tuesday:
                    parsedDay = Weekdays.Tuesday;
                    break;
                case DayOfWeek.Wednesday:
                    parsedDay = Weekdays.Wednesday;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(weekDay));
            }

            pot.WDay = parsedDay;
            return pot;
        }

        /// <summary>
        ///     Converts the <see cref="LicenseFileData" /> to a BO representation of the contained <see cref="User" />.
        /// </summary>
        /// <param name="interpretedLicenseFile">The interpreted license file.</param>
        /// <returns>The user representation.</returns>
        private static User ConvertToBo(LicenseFileData interpretedLicenseFile)
        {
            // ConvertToBo(UserRole) throws ModelApiDataException for an unmapped role, and that
            // aborts the whole conversion.
            var role = ConvertToBo(interpretedLicenseFile.LicenseRole);
            DateTime? credentialsExpirationDate = null;
            var dateTimeString = interpretedLicenseFile.ExpiryDate;
            // Parsed with the current culture. A blank or unparsable expiry string leaves the
            // expiry date null.
            if (!string.IsNullOrWhiteSpace(dateTimeString) && DateTime.TryParse(dateTimeString, out var expirationDate))
            {
                credentialsExpirationDate = expirationDate;
            }

            return new User(role, Permission.Customer, role)
            {
                FullName = interpretedLicenseFile.UserFullName,
                Company = interpretedLicenseFile.UserCompany,
                Occupation = interpretedLicenseFile.UserOccupation,
                UserId = interpretedLicenseFile.UserId,
                CredentialsExpiryDate = credentialsExpirationDate
            };
        }

        /// <summary>
        ///     Converts the error DTO to a BO representation of the contained <see cref="Common.Api.Requests.Errors.Error" />.
        /// </summary>
        /// <param name="errorDto">The error DTO.</param>
        /// <returns>The error representation.</returns>
        private Common.Api.Requests.Errors.Error ConvertToBo(Generated.Pdb.Error errorDto)
        {
            if (errorDto == null)
            {
                return null;
            }

            // Retrieving the group.
            if (!errorDto.ErrorKey.ErrorGroup.TryMapEnum(Common.Api.Requests.Errors.ErrorGroup.Control, out Common.Api.Requests.Errors.ErrorGroup group))
            {
                Logger.Error($"[{nameof(ConvertToBo)}] Failed to map error group enum! Value: {errorDto.ErrorKey.ErrorGroup}");
            }

            // The keys.
            var key = new ErrorEntryKey();
            // The key fields come from the DTO's ErrorKey, so an error without a key cannot be
            // converted.
            key.Id = errorDto.ErrorKey.ErrorId;
            key.Group = group;
            key.Path = errorDto.ErrorKey.ErrorOrigin;

            // A severity that does not map is logged the same way, with Critical passed as the
            // default.
            if (!errorDto.ErrorSeverity.TryMapEnum(Severity.Critical, out Severity severity))
            {
                Logger.Error($"[{nameof(ConvertToBo)}] Failed to map error severity enum! Value: {errorDto.ErrorSeverity}");
            }

            // Since we want to display local time to the user, we convert it here (the Data.Api is aimed at internal use).
            var errorTimestamp = errorDto.TimeStamp;
            // The ref parameter takes the local copy, so the DTO's own field is passed by value
            // only.
            var timestamp = DateTimeEx.DateTimeFromUtcSeconds(ref errorTimestamp);
            return new Common.Api.Requests.Errors.Error(key, severity, timestamp, errorDto.IsSolved, errorDto.IsAcknowledged);
        }

        /// <summary>
        ///     Converts the <see cref="ErrorEvent" /> into the corresponding event flag.
        /// </summary>
        /// <param name="errorEvent">The event type.</param>
        /// <returns>The corresponding event flag.</returns>
        private static ErrorLogEventFlags ConvertToBo(ErrorEvent errorEvent)
        {
            // Each event maps to a single flag. Any value not listed yields None instead of
            // throwing.
            return errorEvent switch
            {
                ErrorEvent.Acknowledged => ErrorLogEventFlags.Acknowledged,
                ErrorEvent.Gone => ErrorLogEventFlags.Gone,
                ErrorEvent.Occurred => ErrorLogEventFlags.Occurred,
                _ => ErrorLogEventFlags.None
            };
        }

        /// <summary>
        ///     Builds the model DTO for login requests using a license in file form.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns>The DTO.</returns>
        private IBaseModel BuildLicenseFilePayload(LoginCredentials credentials)
        {
            // The license text is encoded as UTF-8 and then Base64, the same container format
            // DecodeFileContentBytes expects.
            var licenseContent = ((LicenseCredentialsBase)credentials).LicenseFileContent.ToPlainString();
            var licenseContentBytes = System.Text.Encoding.UTF8.GetBytes(licenseContent);

            var base64Content = Convert.ToBase64String(licenseContentBytes);
            // These defaults describe content-only credentials, which have no file path.
            string fileName = "license";
            string filePath = string.Empty;
            string relativePath = string.Empty;
            string fileExtension = ".lic";
            // FileSize is the UTF-8 byte count of the license text, not the Base64 length.
            var length = Convert.ToUInt32(licenseContentBytes.Length);

            // For file credentials the name and extension come from the path. "keys/site.lic"
            // gives "site" and ".lic", with the dot kept.
            if (credentials is LicenseFileCredentials licenseFileCredentials)
            {
                try
                {
                    filePath = licenseFileCredentials.LicenseFilePath;
                    fileName = Path.GetFileNameWithoutExtension(filePath);
                    fileExtension = Path.GetExtension(filePath);
                }
                catch (Exception ex)
                {
                    // A failure here is only logged. Fields already assigned, such as filePath,
                    // keep their new values and the remaining ones keep their defaults.
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ToChangeUserRequestPayload)}] Failed to extract license file info.", ex);
                }
            }

            return new File
            {
                Id = GetNewModelId(),
                FileContent = base64Content,
                FileContentFormat = FileContentFormat.Base64,
                FileInfo = new FileInfo
                {
                    Id = GetNewModelId(),
                    AbsoluteFilePath = filePath,
                    FileName = fileName,
                    RelativeFilePath = relativePath,
                    FileSuffix = fileExtension,
                    FileSize = length
                }
            };
        }

        #region Mappers

        /// <summary>
        ///     Converts the DTO value of the specified user role into the corresponding BO permission.
        /// </summary>
        /// <param name="userRole">The <see cref="UserRole" /> value.</param>
        /// <returns>The permission.</returns>
        /// <exception cref="ModelApiDataException">If the value mapping failed.</exception>
        private static Permission ConvertToBo(UserRole userRole)
        {
            // The inverse of ConvertToDto(Permission). Permissions outside these four throw
            // ModelApiDataException.
            return userRole switch
            {
                UserRole.Customer => Permission.Customer,
                UserRole.Expert => Permission.Expert,
                UserRole.Service => Permission.Service,
                UserRole.Developer => Permission.Developer,
                _ => throw new ModelApiDataException($"User role enum conversion not implemented for {userRole}!")
            };
        }

        /// <summary>
        ///     Converts the BO value of the specified user role into the corresponding DTO.
        /// </summary>
        /// <param name="permission">The <see cref="User" /> value.</param>
        /// <returns>The DTO.</returns>
        /// <exception cref="ModelApiDataException">If the value mapping failed.</exception>
        private static UserRole ConvertToDto(Permission permission)
        {
            // Only these four permissions can be requested. Any other permission throws before a
            // payload is built.
            return permission switch
            {
                Permission.Customer => UserRole.Customer,
                Permission.Expert => UserRole.Expert,
                Permission.Service => UserRole.Service,
                Permission.Developer => UserRole.Developer,
                _ => throw new ModelApiDataException($"User role enum conversion not implemented for {permission}!")
            };
        }

        /// <summary>
        ///     Builds the payload for an user role change.
        /// </summary>
        /// <param name="credentials">The <see cref="ChangePermissionAlreadyLoggedInCredentials" />.</param>
        /// <returns>The DTO.</returns>
        private static IBaseModel BuildChangeUserRolePayload(LoginCredentials credentials)
        {
            // The type is checked again so the cast below cannot fail when the method is called
            // directly instead of through ToChangeUserRequestPayload.
            if (credentials.Type != LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn)
            {
                throw new InvalidOperationException($"Cannot call this method with credentials of type '{credentials.Type}'!");
            }

            var dtoUserRole = ConvertToDto(((ChangePermissionAlreadyLoggedInCredentials)credentials).RequestedPermission);
            return new UserRoleDto {Id = GetNewModelId(), UserRole = dtoUserRole};
        }

        #endregion

        /// <inheritdoc cref="ModelApiDtoConverter.ParseUiStructureJson" />
        private IReadOnlyDictionary<string, IValue> ParseInitialValues(FacilityValues facilityValues, DateTime valueTimestamp, out string summary)
        {
            var uiValues = new Dictionary<string, IValue>();
            // The dictionary is sized from the template's value count. A null Values collection
            // fails here before any value is parsed.
            uiValues.EnsureCapacity(facilityValues.Values.Count);

            var parserCounter = 0;
            var mandatoryValueCounter = 0;
            var exceptionCounter = 0;
            var otherExceptionCounter = 0;
            var duplicateValueIdCounter = 0;
            foreach (var facilityValue in facilityValues.Values)
            {
                try
                {
                    var result = ParseUiValueItem(facilityValue, valueTimestamp);
                    // Ignored types return null and are neither counted nor stored. With 10 items
                    // where 1 is ignored, 1 fails as mandatory and 1 is a duplicate, parserCounter
                    // is 8, the dictionary holds 7 and the summary shows 8/10.
                    if (result == null)
                    {
                        continue;
                    }

                    parserCounter++;
                    // On a duplicate ID the first value wins; later ones are counted and logged as
                    // fatal but dropped.
                    if (uiValues.ContainsKey(result.Id))
                    {
                        Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Found duplicate value ID: {result.Id}");
                        duplicateValueIdCounter++;
                    }
                    else
                    {
                        uiValues.Add(result.Id, result);
                    }
                }
                catch (MandatoryValueException ex)
                {
                    mandatoryValueCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Mandatory value missing: {ex.Message} \nJSON: {facilityValue.ToIndentedJson()}", ex);
                }
                catch (TemplateParserException ex)
                {
                    exceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] Failed to parse value: {ex.Message} \nJSON: {facilityValue.ToIndentedJson()}", ex);
                }
                catch (Exception ex)
                {
                    otherExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseInitialValues)}] An exception occurred during parsing: {ex.Message}\nJSON: {facilityValue.ToIndentedJson()}", ex);
                }
            }

            // The total passed in is the raw template count, so ignored types lower the parsed
            // ratio without appearing as errors.
            summary = GetParseInitialValuesSummary(facilityValues.Values.Count, parserCounter, mandatoryValueCounter, duplicateValueIdCounter, exceptionCounter,
                otherExceptionCounter);

            return uiValues;
        }

        /// <summary>
        ///     Builds a UI object from the specified DTO.
        /// </summary>
        /// <param name="facilityValue">The DTO.</param>
        /// <param name="timestamp">The value timestamp.</param>
        /// <exception cref="ModelApiDataException">If the DTO type or the DTO member contents are unknown.</exception>
        /// <returns>The UI value.</returns>
        private IValue ParseUiValueItem(ValueItem facilityValue, DateTime timestamp)
        {
            // Types listed in ModelApiDtoConverterDefs are skipped before the switch, so they
            // never reach the unknown-type exception.
            if (ModelApiDtoConverterDefs.IsIgnoredValueType(facilityValue.Type))
            {
                return null;
            }

            // The type string decides the builder. Initial values and live updates both go through
            // this switch, so a new value type must be added here and in BuildValueDescriptors.
            return facilityValue.Type switch
            {
                "NumberValue" => BuildFloatValue(facilityValue, timestamp),
                "TextValue" => BuildTextValue(facilityValue, timestamp),
                "StringValue" => BuildStringValue(facilityValue, timestamp),
                "StringListValue" => BuildStringListValue(facilityValue, timestamp),
                "ManualStringListValue" => BuildManualStringListValue(facilityValue, timestamp),
                "BooleanValue" => BuildBoolValue(facilityValue, timestamp),
                "TimeScheduleValue" => BuildTimeScheduleValue(facilityValue, timestamp),
                "ManualBoolValue" => BuildManualBoolValue(facilityValue, timestamp),
                "ManualNumberParameter" => BuildManualNumberValue(facilityValue, timestamp),
                "TimestampValue" => BuildDateTimeValue(facilityValue, timestamp),
                "LimitedNumberValue" => BuildLimitedFloatValue(facilityValue, timestamp),
                "DirectionalManualNumberParameter" => BuildDirectionalManualNumberValue(facilityValue, timestamp),
                "TargetPositionManualNumberParameter" => BuildTargetPositionManualNumberValue(facilityValue, timestamp),
                "IntValue" => BuildIntValue(facilityValue, timestamp),
                "UIntValue" => BuildUnsignedIntValue(facilityValue, timestamp),
                "PointArrayValue" => BuildPointArrayValue(facilityValue, timestamp),

                // We don't parse these values
                "IpV4AddressValue" => null,
                "PointOfTimeValue" => null,
                "RelationValue" => null,
                "RelationArrayValue" => null,

                _ => throw new TemplateParserException($"Facility value type '{facilityValue.Type}' not known/implemented!")
            };
        }

        /// <inheritdoc cref="ModelApiDtoConverter.ParseUiStructureJson" />
        private IReadOnlyList<Component> ParseComponents(FacilityConfiguration facilityConfiguration, BidirectionalMap<string, string> idToNameMapping,
            out Generated.UiStructure.Component systemComponent, out IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, out string summary)
        {
            // Regular components are always parsed with the flag off, so their manual descriptors
            // keep their template write permissions.
            _isParsingComponentWithForcableValues = false;
            return ParseComponentsInternal(facilityConfiguration, idToNameMapping, out systemComponent, out systemComponentValueDescriptors, out summary);
        }

        /// <inheritdoc cref="ModelApiDtoConverter.ParseUiStructureJson" />
        private IReadOnlyList<Component> ParseHardwareComponents(FacilityConfiguration hardwareFacilityConfiguration, BidirectionalMap<string, string> idToNameMapping,
            out string summary)
        {
            // The finally block restores false even when parsing throws, so a failed hardware
            // parse cannot leak License permissions into later parses.
            try
            {
                _isParsingComponentWithForcableValues = true;
                // Hardware sections are not searched for a system component; those out values are
                // discarded.
                return ParseComponentsInternal(hardwareFacilityConfiguration, idToNameMapping, out _, out _, out summary);
            }
            finally
            {
                _isParsingComponentWithForcableValues = false;
            }
        }

        /// <inheritdoc cref="ModelApiDtoConverter.ParseUiStructureJson" />
        private IReadOnlyList<Component> ParseComponentsInternal(FacilityConfiguration facilityConfiguration, BidirectionalMap<string, string> idToNameMapping,
            out Generated.UiStructure.Component systemComponent, out IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors, out string summary)
        {
            var otherParserExceptionCounter = 0;
            var otherExceptionCounter = 0;
            var totalValueMetadataCount = 0;
            var totalParsedValueMetadataCount = 0;
            var totalMandatoryPropertyExceptionCounter = 0;
            var duplicateValueIdCounter = 0;

            systemComponent = null;
            systemComponentValueDescriptors = null;
            // One result per template component, including components whose type maps to Unknown.
            var resultComponents = new List<Component>(facilityConfiguration.Components.Count);

            foreach (var parsedComponent in facilityConfiguration.Components)
            {
                // Gets values needed for potential placeholder substitutions in the JSON language file
                var placeholderValues = new Dictionary<string, string>
                {
                    {"{componentIndex}", $"{parsedComponent.ComponentIndex}"}
                };

                // Keyed by descriptor ID (the FullName). BuildTreeNode resolves menu references
                // only through this dictionary, so a menu can show only values of its own
                // component.
                var valueDescriptors = new Dictionary<string, IValueDescriptor>(parsedComponent.ValuesMetadata.Count);

                // The process of retrieving the component can fill this collection with additional values when needed.
                var order = BuildValueDescriptors(parsedComponent, placeholderValues, idToNameMapping, out var mandatoryPropertyExceptionCounter,
                    out var parserExceptionCounter, out var componentOtherExceptionCounter);
                totalMandatoryPropertyExceptionCounter += mandatoryPropertyExceptionCounter;
                otherParserExceptionCounter += parserExceptionCounter;
                otherExceptionCounter += componentOtherExceptionCounter;

                totalValueMetadataCount += parsedComponent.ValuesMetadata.Count;
                // The parsed count excludes ignored and failed metadata, so the summary ratio
                // shows how much of the template was usable.
                totalParsedValueMetadataCount += order.Count;

                foreach (var valueDescriptor in order)
                {
                    if (valueDescriptor == null)
                    {
                        continue;
                    }

                    // On a duplicate descriptor ID the first one is kept for menu lookups; both
                    // still remain in order, which is passed to BuildComponent.
                    if (!valueDescriptors.TryAdd(valueDescriptor.Id, valueDescriptor))
                    {
                        duplicateValueIdCounter++;
                        Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseComponents)}] Failed to add value '{valueDescriptor.Id}' to dictionary. Duplicate ID detected.");
                    }
                }

                // BuildComponent may add to the mandatory counter when a non-System component
                // lacks a caption descriptor.
                var component = BuildComponent(parsedComponent, order, ref totalMandatoryPropertyExceptionCounter);
                // Only the first System component is remembered for facility ID extraction. Later
                // System components are handled like any other component.
                if (component.Type == ComponentType.System && systemComponent == null)
                {
                    systemComponent = parsedComponent;
                    systemComponentValueDescriptors = order;
                }

                if (parsedComponent.ComponentMenu != null)
                {
                    // Submenus are read from the untyped menu properties. A missing "Submenus"
                    // entry yields null, and the ?? below treats it as empty.
                    var parsedSubmenus = GrabSubmenus(parsedComponent.ComponentMenu.AdditionalProperties, "Submenus", false);
                    foreach (var parsedSubmenu in parsedSubmenus ?? Enumerable.Empty<Submenu>())
                    {
                        TreeNode<IValueDescriptor> currentSubMenu = BuildTreeNode(parsedSubmenu, valueDescriptors, idToNameMapping, placeholderValues);
                        if (currentSubMenu != null)
                        {
                            // The component's value tree receives only these submenu nodes.
                            // Descriptors not referenced from any menu are still registered in the
                            // ID map.
                            component.Values.AddChild(currentSubMenu);
                        }
                    }
                }

                // Capacity is trimmed once all children are added, since the component lives as
                // long as the UI structure.
                component.Values.TrimExcess();
                placeholderValues.TrimExcess();
                resultComponents.Add(component);
            }

            // The component totals are rendered into the summary that ParseUiStructureJson writes
            // to the debug log.
            summary = GetParseComponentsSummary(facilityConfiguration.Components.Count, resultComponents.Count, totalMandatoryPropertyExceptionCounter,
                totalValueMetadataCount, totalParsedValueMetadataCount, duplicateValueIdCounter, otherParserExceptionCounter, otherExceptionCounter);
            return resultComponents;
        }

        /// <summary>
        ///     Builds a UI component with the provided infos.
        /// </summary>
        /// <param name="parsedComponent">The parsed JSON component containing the metadata.</param>
        /// <param name="availableValues">The list of values describing the UI component.</param>
        /// <param name="mandatoryExceptionCounter">A counter for exceptions of mismatching mandatory property value description.</param>
        /// <returns>The UI component.</returns>
        private Component BuildComponent(Generated.UiStructure.Component parsedComponent, IReadOnlyList<IValueDescriptor> availableValues, ref int mandatoryExceptionCounter)
        {
            // Unknown type strings map to ComponentType.Unknown with a warning instead of failing
            // the component.
            var type = MapComponentType(parsedComponent);

            // The caption descriptor is found by the ".componentName" suffix. Only System
            // components may lack it without being counted as a mandatory violation.
            var captionDescription = FindDescriptorInComponent(COMPONENT_CAPTION_VALUE_NAME, availableValues);
            if (captionDescription == null && type != ComponentType.System)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildComponent)}] Mandatory '{COMPONENT_CAPTION_VALUE_NAME}' not found!");
                mandatoryExceptionCounter++;
            }

            // The status value name depends on the raw type string. A missing status descriptor
            // yields null and is not counted as an error.
            var statusDescription = FindDescriptorInComponent(ModelApiDtoConverterDefs.GetStatusValueName(parsedComponent.Type), availableValues);
            var component = new Component(parsedComponent._Id, type, parsedComponent.ComponentIndex, statusDescription, captionDescription);
            var writableComponent = (IValueDescriptorWritable)component;
            // The component itself acts as a descriptor. It is categorized as virtual button data,
            // readable from the template permission and never overridable.
            writableComponent.ValueCategory = ValueCategory.VirtualButtonData;
            writableComponent.ReadPermission = ConvertPermission(parsedComponent.ReadPermission);
            writableComponent.WritePermission = Permission.SwitchUser; // Intentionally not settable with ReadWriteApi
            writableComponent.IsOverridable = false;

            return component;
        }

        private ComponentType MapComponentType(Generated.UiStructure.Component parsedComponent)
        {
            ComponentType type;
            try
            {
                // Several template types share one component type, such as BufferTank and
                // BufferTankSystem, or FeedSystem and MaterialFeed. EmvTest and
                // SafetyModeManagement are deliberately mapped to Unknown.
                type = parsedComponent.Type switch
                {
                    "System" => ComponentType.System,
                    "HeatingCircuit" => ComponentType.HeatingCircuit,
                    "Boiler" => ComponentType.Boiler,
                    "SecondaryBoiler" => ComponentType.SecondaryBoiler,
                    "DHW" => ComponentType.Dhw,
                    "BufferTank" => ComponentType.BufferTank,
                    "BufferTankSystem" => ComponentType.BufferTank,
                    "BufferTankSystemDual" => ComponentType.BufferTankDual,
                    "Solar" => ComponentType.Solar,
                    "SolarCircuit" => ComponentType.SolarCircuit,
                    "Cascade" => ComponentType.Cascade,
                    "DifferenceControl" => ComponentType.DifferenceControl,
                    "CirculationPump" => ComponentType.CirculationPump,
                    "FeedSystem" => ComponentType.FeedSystem,
                    "NetworkPump" => ComponentType.NetworkPump,

                    // Modules
                    "AnalogModule" => ComponentType.AnalogModule,
                    "CoreModule" => ComponentType.CoreModule,
                    "DigitalModule" => ComponentType.DigitalModule,
                    "HeatingCircuitModule" => ComponentType.HeatingCircuitModule,
                    "HydraulicModule" => ComponentType.HydraulicModule,
                    "PelletModule" => ComponentType.PelletModule,
                    "ReturnFlowMixingValveModule" => ComponentType.ReturnFlowMixingValveModule,
                    "RoomControlModule" => ComponentType.RoomControlModule,

                    "ThermostatController" => ComponentType.ThermostatController,

                    // Hidden parameters
                    "EmvTest" => ComponentType.Unknown,
                    "SafetyModeManagement" => ComponentType.Unknown,
                    "EES" => ComponentType.Ees,
                    "AutonomousConsumer" => ComponentType.AutonomousConsumer,
                    "MaterialFeed" => ComponentType.FeedSystem,
                    "MaterialStorage" => ComponentType.MaterialStorage,

                    "Display" => ComponentType.Display,
                    "RoomDisplay" => ComponentType.RoomDisplay,
                    "SystemSeparation" => ComponentType.SystemSeparation,

                    _ => throw new ArgumentOutOfRangeException(nameof(parsedComponent),
                        $"Component type mapping for '{parsedComponent.Type}' is not implemented.")
                };
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // The exception thrown in the switch arm is used only to reach this fallback. The
                // component is kept with type Unknown.
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildComponent)}] {ex.Message}");
                type = ComponentType.Unknown;
            }

            return type;
        }

        private static void UpdateComponentCaptions(IReadOnlyList<Component> components, IReadOnlyDictionary<string, IValue> initialValues,
            IReadOnlyDictionary<TextId, string> languageFile)
        {
            // Runs after the initial values are parsed, because a caption TextValue can carry a
            // different text ID than its descriptor.
            foreach (var component in components)
            {
                // Some value override the caption. Try to resolve it
                if (component.CaptionValueDescriptor is TextValueDescriptor captionValueDescriptor)
                {
                    var captionTextId = captionValueDescriptor.DefaultTextId;
                    // Precedence: a differing DefaultTextId on the value replaces the
                    // descriptor's. If both are null, a non-blank value string such as "Boiler
                    // room" becomes a constant text.
                    if (initialValues.TryGetValue(captionValueDescriptor.Id, out var value) && value is TextValue textValue)
                    {
                        if (textValue.DefaultTextId != null && !Equals(captionTextId, textValue.DefaultTextId))
                        {
                            captionTextId = textValue.DefaultTextId;
                        }

                        if (captionTextId == null && !string.IsNullOrWhiteSpace(textValue.Value))
                        {
                            captionTextId = new ConstantTextId(textValue.Value);
                        }
                    }

                    ((IValueDescriptorWritable)component).CaptionTextId = captionTextId;
                }

                // Components whose caption descriptor is not a TextValueDescriptor keep whatever
                // caption text ID their constructor assigned. A caption that resolves to blank
                // skips the prefixing.
                var captionText = component.CaptionTextId?.ResolveText(languageFile);
                if (!string.IsNullOrWhiteSpace(captionText))
                {
                    // TypeCounter is the number shown after the component name in every fully
                    // qualified value caption.
                    UpdateValueDescriptorFullQualifiedTextIds(component.GetAllValueDescriptors(), captionText, component.TypeCounter);
                }
            }
        }

        private static void UpdateValueDescriptorFullQualifiedTextIds(IEnumerable<IValueDescriptor> componentValues, string componentName, int componentIndex)
        {
            // A blank name or a negative index leaves the captions untouched.
            if (string.IsNullOrWhiteSpace(componentName) || componentIndex < 0)
            {
                return;
            }

            // "Boiler" with index 2 gives the prefix "Boiler 2: ", and index 0 gives "Boiler: "
            // without a number.
            var caption = new ConstantTextId(componentIndex > 0 ? $"{componentName} {componentIndex}: " : $"{componentName}: ", false, false);
            foreach (var valueDescriptor in componentValues)
            {
                var originalFqCaptionTextId = valueDescriptor.FullQualifiedCaptionTextId;
                if (originalFqCaptionTextId != null)
                {
                    // Each call wraps the existing caption again, so this must run only once per
                    // descriptor; a second run would double the prefix. Descriptors without a
                    // fully qualified caption are skipped.
                    var fullCaption = new CompositeTextId(caption, originalFqCaptionTextId);
                    ((IValueDescriptorWritable)valueDescriptor).FullQualifiedCaptionTextId = fullCaption;
                }
            }
        }

        private IReadOnlyList<IValueDescriptor> BuildValueDescriptors(Generated.UiStructure.Component parsedComponent, Dictionary<string, string> placeholderValues,
            BidirectionalMap<string, string> idToNameMapping, out int mandatoryValueExceptionCounter, out int templateParserExceptionCounter,
            out int otherExceptionCounter)
        {
            // The three counters start at zero for every component, and the caller adds them into
            // its totals.
            mandatoryValueExceptionCounter = 0;
            templateParserExceptionCounter = 0;
            otherExceptionCounter = 0;

            var order = new List<IValueDescriptor>();
            foreach (var parsedValue in parsedComponent.ValuesMetadata)
            {
                try
                {
                    // Ignored types are skipped before the mandatory checks, so they need neither
                    // an _Id nor a Name.
                    if (ModelApiDtoConverterDefs.IsIgnoredValueType(parsedValue.Type))
                    {
                        continue;
                    }

                    // _Id is the protocol ID used on the wire, Name is the fallback caption in
                    // ApplyCommonValues, and FullName becomes the descriptor ID.
                    var valueId = GrabStringValue(parsedValue.AdditionalProperties, "_Id", true);
                    var valueName = GrabStringValue(parsedValue.AdditionalProperties, "Name", true)?.Trim();
                    var fullName = parsedValue.FullName?.Trim();

                    if (string.IsNullOrWhiteSpace(valueId))
                    {
                        throw new MandatoryValueException("Mandatory field '_Id' was null or empty!");
                    }

                    if (string.IsNullOrWhiteSpace(valueName))
                    {
                        throw new MandatoryValueException($"Mandatory field 'Name' was null or empty!");
                    }

                    if (string.IsNullOrWhiteSpace(fullName))
                    {
                        throw new MandatoryValueException($"Mandatory field 'FullName' was null or empty!");
                    }

                    // The trimmed FullName is also the key GrabCommonValueProperties produces for
                    // values. That shared key is how descriptors and values find each other.
                    var valueDescriptorId = fullName;
                    // LimitedNumberValue shares the float descriptor, and both directional
                    // variants share the manual number descriptor. Their extra fields exist only
                    // on the values.
                    IValueDescriptor valueDescriptor = parsedValue.Type switch
                    {
                        "NumberValue" => BuildFloatValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "LimitedNumberValue" => BuildFloatValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "TextValue" => BuildTextValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "StringValue" => BuildStringValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "StringListValue" => BuildStringSelectionValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "ManualStringListValue" => BuildManualStringSelectionValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "BooleanValue" => BuildBooleanValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "TimeScheduleValue" => BuildTimeScheduleValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "ManualBoolValue" => BuildManualBooleanValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "ManualNumberParameter" => BuildManualNumberParameterDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "TimestampValue" => BuildDateTimeDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "DirectionalManualNumberParameter" => BuildManualNumberParameterDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "TargetPositionManualNumberParameter" => BuildManualNumberParameterDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "IntValue" => BuildIntValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "UIntValue" => BuildUnsignedIntValueDescriptor(valueDescriptorId, parsedValue, placeholderValues),
                        "PointArrayValue" => BuildPointArrayValueDescriptor(valueDescriptorId, parsedValue, placeholderValues, parsedComponent),

                        // We don't parse these values
                        "IpV4AddressValue" => null,
                        "PointOfTimeValue" => null,
                        "RelationValue" => null,
                        "RelationArrayValue" => null,

                        _ => throw new TemplateParserException(
                            $"Parsing of ValueMetadataType '{parsedValue.Type}' not known/implemented!")
                    };

                    if (valueDescriptor == null)
                    {
                        // Types that return a null descriptor are logged and skipped. They are not
                        // counted as exceptions but are missing from the parsed count.
                        Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] Failed to parse value metadata.\nJSON: {parsedValue.ToIndentedJson()}");
                        continue;
                    }

                    // The mapping is added before the descriptor is listed, so every returned
                    // descriptor has a protocol ID. A duplicate throws, is caught below as a
                    // parser exception and drops only this descriptor.
                    if (!idToNameMapping.Add(valueId, valueDescriptorId))
                    {
                        var msg = $"Duplicate ID! '{valueDescriptorId}': '{valueId}'";
                        Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] {msg}");
                        throw new TemplateParserException(msg);
                    }

                    order.Add(valueDescriptor);
                }
                catch (MandatoryValueException ex)
                {
                    mandatoryValueExceptionCounter++;
#pragma warning disable CA2254
                    Logger.Error(
                        $"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] " +
                        $"Failed to parse value of type '{parsedValue.Type}': {ex.Message}\nJSON: {parsedValue.ToIndentedJson()}", ex);
#pragma warning restore CA2254
                }
                catch (TemplateParserException ex)
                {
                    templateParserExceptionCounter++;
#pragma warning disable CA2254
                    Logger.Error(
                        $"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] " +
                        $"Failed to parse value of type '{parsedValue.Type}': {ex.Message}\nJSON: {parsedValue.ToIndentedJson()}", ex);
#pragma warning restore CA2254
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions, such as invalid casts in the builders, are counted
                    // separately and logged without the JSON dump.
                    otherExceptionCounter++;
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildValueDescriptors)}] " +
                                 $"Failed to parse value of type '{parsedValue.Type}': {ex.Message}", ex);
                }
            }

            return order;
        }

        private TreeNode<IValueDescriptor> BuildTreeNode(Submenu parsedSubmenu, IReadOnlyDictionary<string, IValueDescriptor> valueDescriptors,
            BidirectionalMap<string, string> idToNameMapping, Dictionary<string, string> placeholderValues)
        {
            // Only facility component submenus are supported. Any other type is skipped together
            // with its whole subtree.
            if (parsedSubmenu.Type != SubmenuType.FacilityComponentSubmenu)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] Unsupported menu type '{parsedSubmenu.Type}'");
                return null;
            }

            // The menu node uses the submenu's _Id as descriptor ID, unlike value descriptors,
            // which use FullName.
            var valueId = GrabStringValue(parsedSubmenu.AdditionalProperties, "_Id", true);
            // Without a ReadPermission entry the menu gets default(Permission).
            var menuReadPermission = ParseMenuReadPermission(parsedSubmenu.AdditionalProperties, default);
            var textId = GrabTextId(parsedSubmenu.AdditionalProperties, "TextId", false, placeholderValues);

            // A constant "null" text keeps the menu visible rather than dropping it.
            if (textId == null)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] 'TextId' for menu was null or empty.");

                // Created to avoid null problems in UI, that should be handled correctly.
                textId = new ConstantTextId("null");
            }

            var menuDescriptor = new StringValueDescriptor(valueId);
            var writableMenuDescriptor = (IValueDescriptorWritable)menuDescriptor;
            // Menu nodes are categorized as virtual button data like components, with the read
            // permission parsed above.
            writableMenuDescriptor.ValueCategory = ValueCategory.VirtualButtonData;
            writableMenuDescriptor.ReadPermission = menuReadPermission;
            writableMenuDescriptor.WritePermission = Permission.SwitchUser; // Intentionally unwriteable with read/write API
            writableMenuDescriptor.CaptionTextId = TextIdTokenizer.GetCorrectedTextId(textId);
            var rootNode = new TreeNode<IValueDescriptor>(menuDescriptor);

            var parsedValueRefMenus = GrabValueRefMenus(parsedSubmenu.AdditionalProperties, "Values", false);
            foreach (var parsedValueRefMenu in parsedValueRefMenus ?? Enumerable.Empty<ValueRefMenu>())
            {
                // ValueRef holds a protocol ID, translated to the full name through the forward
                // map. References to ignored or failed values are skipped silently.
                if (!idToNameMapping.Forward.TryGet(parsedValueRefMenu.ValueRef, out var dynValueId))
                {
                    continue;
                }

                // The shared map can hold IDs from other components, but the descriptor must
                // belong to this component. Otherwise the reference is logged and skipped.
                if (!valueDescriptors.TryGetValue(dynValueId, out var uiValue))
                {
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTreeNode)}] Could not find value with id {dynValueId}.");
                    continue;
                }

                var newChildTreeNode = new TreeNode<IValueDescriptor>(uiValue);
                rootNode.AddChild(newChildTreeNode);
            }

            var parsedSubmenus = GrabSubmenus(parsedSubmenu.AdditionalProperties, "Submenus", false);
            foreach (var parsedSubSubmenu in parsedSubmenus ?? Enumerable.Empty<Submenu>())
            {
                // Recursion follows the template's nesting depth. Values are added before nested
                // submenus, so they appear first under each node.
                TreeNode<IValueDescriptor> currentSubMenu = BuildTreeNode(parsedSubSubmenu, valueDescriptors, idToNameMapping, placeholderValues);
                if (currentSubMenu != null)
                {
                    rootNode.AddChild(currentSubMenu);
                }
            }

            return rootNode;
        }

        /// <summary>
        ///     Parse permission for menu (different options than v1.0.0).
        /// </summary>
        /// <param name="parsedProperties">The submenu's property dictionary.</param>
        /// <param name="defaultValue">The default permission to use if possible.</param>
        /// <returns>The permission</returns>
        private Permission ParseMenuReadPermission(IDictionary<string, object> parsedProperties, Permission defaultValue)
        {
            try
            {
                // Three shapes are handled: missing, already a ReadPermission, or a string. An
                // integer or any other token is logged and the default used.
                if (parsedProperties == null || !parsedProperties.TryGetValue("ReadPermission", out var permissionToken))
                {
                    return defaultValue;
                }

                if (permissionToken is ReadPermission permission)
                {
                    return ConvertPermission(permission);
                }

                if (permissionToken is string permissionString)
                {
                    // The string is wrapped in a temporary JObject so Json.NET's own enum
                    // conversion turns the name into ReadPermission.
                    var permissionJObject = new JObject(new JProperty("ReadPermission", permissionString));
                    return ConvertPermission(permissionJObject["ReadPermission"].ToObject<ReadPermission>());
                }

                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseMenuReadPermission)}] " +
                             $"Failed to parse permission '{permissionToken}' (type: {permissionToken?.GetType().Name})");
            }
            catch (Exception ex)
            {
                // Conversion errors, such as an unknown permission name, fall back to the default
                // instead of failing the menu.
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(ParseMenuReadPermission)}] Failed to parse permission.", ex);
            }

            return defaultValue;
        }

        /// <summary>
        ///     Tries to process the system component and returns its facility ID if any.
        /// </summary>
        /// <param name="systemComponent">The system component.</param>
        /// <param name="systemComponentValueDescriptors">The system component's value descriptors.</param>
        /// <param name="initialValues">Dictionary with the initial values and their IDs.</param>
        /// <param name="facilityId">Set to the facility ID if found. Otherwise <c>null</c>.</param>
        /// <returns>A value indicating if the system component could be successfully processed.</returns>
        private bool TryProcessSystemComponent(Generated.UiStructure.Component systemComponent, IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors,
            IReadOnlyDictionary<string, IValue> initialValues, out string facilityId)
        {
            if (systemComponent == null || systemComponentValueDescriptors == null)
            {
                // Without a System component, ParseUiStructureJson aborts the whole template.
                Logger.Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(TryProcessSystemComponent)}] System component or it's value descriptors was null.");
                facilityId = null;
                return false;
            }

            return ProcessSystemComponentFacilityId(systemComponentValueDescriptors, initialValues, out facilityId);
        }

        /// <summary>
        ///     Tries to process the system component's facility ID.
        /// </summary>
        /// <param name="systemComponentValueDescriptors">The system component's value descriptors.</param>
        /// <param name="initialValues">Dictionary with the initial values and their IDs.</param>
        /// <param name="facilityId">Set to the facility ID if found. Otherwise <c>null</c>.</param>
        /// <returns>A value indicating if the facility ID value could be retrieved.</returns>
        private bool ProcessSystemComponentFacilityId(IReadOnlyList<IValueDescriptor> systemComponentValueDescriptors,
            IReadOnlyDictionary<string, IValue> initialValues, out string facilityId)
        {
            facilityId = null;
            // The facility ID is found by the ".facilityID" suffix among the system component's
            // descriptors only.
            var facilityIdDescription = FindDescriptorInComponent(FACILITY_ID_VALUE_NAME, systemComponentValueDescriptors);
            if (facilityIdDescription == null)
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(TryProcessSystemComponent)}] No facility ID value definition found.");
                return false;
            }

            // Descriptor and value are joined on the same FullName-based ID. A facility ID value
            // that failed to parse counts as missing.
            if (!initialValues.TryGetValue(facilityIdDescription.Id, out var value))
            {
                Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(TryProcessSystemComponent)}] No facility ID value found.");
                return false;
            }

            // String, signed and unsigned integers are accepted; numbers are rendered with
            // invariant culture, so 1234 becomes "1234". Any other type throws instead of
            // returning false.
            switch (value)
            {
                case StringValue facilityIdValue:
                    facilityId = facilityIdValue.Value;
                    break;
                case IntValue facilityIdValue:
                    facilityId = facilityIdValue.Value.ToString(CultureInfo.InvariantCulture);
                    break;
                case UnsignedIntValue facilityIdValue:
                    facilityId = facilityIdValue.Value.ToString(CultureInfo.InvariantCulture);
                    break;
                default:
                    var msg = "Facility ID value was of unexpected type: " + value.GetType().Name;
                    Logger.Fatal(msg);
                    throw new TemplateParserException(msg);

            }

            return true;
        }

        /// <summary>
        ///     Tries to find a value descriptor in a specific component by name.
        /// </summary>
        /// <param name="nameSuffix">The name suffix.</param>
        /// <param name="componentDescriptors">The component's value descriptors.</param>
        /// <returns>
        ///     The first descriptors if any match is found.
        ///     <para>Otherwise <c>null</c>.</para>
        /// </returns>
        private static IValueDescriptor FindDescriptorInComponent(string nameSuffix, IEnumerable<IValueDescriptor> componentDescriptors)
        {
            // A null list yields null rather than an empty match.
            if (componentDescriptors == null)
            {
                return null;
            }

            // The dot is part of the suffix. "System.0.facilityID" matches, but
            // "System.0.otherfacilityID" does not.
            var suffix = "." + nameSuffix;
            return componentDescriptors.FirstOrDefault(x => x.Id.EndsWith(suffix));
        }

        private IValue BuildFloatValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var parsedAdditionalProperties = facilityValueItem.AdditionalProperties;
            // Value is mandatory. Unpack turns the nullable result into a plain double.
            var value = GrabDoubleValue(parsedAdditionalProperties, "Value", true).Unpack();
            var floatValue = new FloatValue(valueId, timestamp, value, isEditable, FloatType.ReadOnly) {IsValid = isValid};
            return floatValue;
        }

        private IValue BuildLimitedFloatValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var properties = facilityValueItem.AdditionalProperties;
            var value = GrabDoubleValue(properties, "Value", true).Unpack();
            // The bounds are mandatory only for editable values. A read-only value may pass null
            // bounds through to the constructor.
            var minimum = GrabDoubleValue(properties, "MinRefValue", isEditable);
            var maximum = GrabDoubleValue(properties, "MaxRefValue", isEditable);
            var floatValue = new LimitedFloatValue(valueId, timestamp, value, isEditable, minimum, maximum) {IsValid = isValid};
            return floatValue;
        }

        private static IValue BuildTextValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var properties = facilityValueItem.AdditionalProperties;
            // Value is taken as the raw string. An optional DefaultValue text ID is corrected the
            // same way as descriptor text IDs.
            var value = GrabStringValue(properties, "Value", true);
            var defaultValue = GrabTextId(properties, "DefaultValue");
            if (defaultValue != null)
            {
                defaultValue = TextIdTokenizer.GetCorrectedTextId(defaultValue);
            }

            var stringValue = new TextValue(valueId, timestamp, value, isEditable, defaultValue) {IsValid = isValid};
            return stringValue;
        }

        private static IValue BuildStringValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var parsedAdditionalProperties = facilityValueItem.AdditionalProperties;
            var value = GrabStringValue(parsedAdditionalProperties, "Value", true);
            var stringValue = new StringValue(valueId, timestamp, value, isEditable) {IsValid = isValid};

            return stringValue;
        }

        private static IValue BuildBoolValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var value = GrabBoolValue(facilityValueItem.AdditionalProperties, "Value", true).Unpack();

            var boolValue = new BooleanValue(valueId, timestamp, value, isEditable) {IsValid = isValid};
            return boolValue;
        }

        private static IValue BuildManualBoolValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var properties = facilityValueItem.AdditionalProperties;
            // OperationMode 0 reads Value and mode 1 reads ManualValue; the other field is never
            // read. Mode 1 with ManualValue true yields a manual value that is on.
            var mode = GrabIntValue(properties, "OperationMode", true).Unpack();
            bool value;
            ValueMode operationMode;
            if (mode == 0)
            {
                value = GrabBoolValue(properties, "Value", true).Unpack();
                operationMode = ValueMode.Automatic;
            }
            else if (mode == 1)
            {
                value = GrabBoolValue(properties, "ManualValue", true).Unpack();
                operationMode = ValueMode.Manual;
            }
            else
            {
                // Any other mode number rejects the value. The caller counts it as a parser
                // exception.
                throw new TemplateParserException($"Unknown operation mode integer '{mode}'");
            }

            var boolValue = new DigitalValue(valueId, timestamp, value, operationMode, isEditable) {IsValid = isValid};
            return boolValue;
        }

        private IValue BuildManualNumberValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var properties = facilityValueItem.AdditionalProperties;
            // Unlike the bool variant, both Value and ManualValue are mandatory in every mode.
            var value = GrabDoubleValue(properties, "Value", true).Unpack();
            var manualValue = GrabDoubleValue(properties, "ManualValue", true).Unpack();
            var mode = GrabIntValue(properties, "OperationMode", true).Unpack();
            ValueMode operationMode;
            switch (mode)
            {
                case 0:
                    operationMode = ValueMode.Automatic;
                    break;
                case 1:
                    operationMode = ValueMode.Manual;
                    break;
                default:
                    throw new TemplateParserException($"Unknown operation mode integer '{mode}'");
            }

            var manualFloatValue = new ManualFloatValue(valueId, timestamp, value, manualValue, operationMode, isEditable) {IsValid = isValid};
            return manualFloatValue;
        }

        private IValue BuildDirectionalManualNumberValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            // The base part is parsed as a manual number value first. The direction number is
            // decoded with the inverse of GetDirectionPropertyValue's mapping.
            var manualFloatValue = (ManualFloatValue)BuildManualNumberValue(facilityValueItem, timestamp);
            var manualDirection = GrabIntValue(facilityValueItem.AdditionalProperties, "ManualDirection", true).Unpack();
            ManualValueDirectionMode manualValueDirection;
            switch (manualDirection)
            {
                case 0:
                    manualValueDirection = ManualValueDirectionMode.Any;
                    break;
                case 1:
                    manualValueDirection = ManualValueDirectionMode.Down;
                    break;
                case 2:
                    manualValueDirection = ManualValueDirectionMode.Up;
                    break;
                case 3:
                    manualValueDirection = ManualValueDirectionMode.None;
                    break;
                default:
                    throw new TemplateParserException($"Unknown manual direction mode integer '{manualDirection}'");
            }

            // IsValid is set explicitly from the inner value rather than relying on the wrapper to
            // carry it over.
            var directionalManualFloatValue = new DirectionalManualFloatValue(manualFloatValue, manualValueDirection) {IsValid = manualFloatValue.IsValid};
            return directionalManualFloatValue;
        }

        private IValue BuildTargetPositionManualNumberValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            var directionalManualFloatValue = (DirectionalManualFloatValue)BuildDirectionalManualNumberValue(facilityValueItem, timestamp);
            // IsTargetPositionReached is optional and counts as false when missing.
            var isTargetReached = GrabBoolValue(facilityValueItem.AdditionalProperties, "IsTargetPositionReached", false);
            var targetPositionManualFloatValue = new TargetPositionManualFloatValue(directionalManualFloatValue, isTargetReached ?? false)
                {IsValid = directionalManualFloatValue.IsValid};
            return targetPositionManualFloatValue;
        }

        private static IValue BuildIntValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            // Read as a 64-bit value, and the unsigned variant below as an unsigned 64-bit value.
            var value = GrabLongValue(facilityValueItem.AdditionalProperties, "Value", true).Unpack();
            var intValue = new IntValue(valueId, timestamp, value, isEditable, IntType.ReadOnly) {IsValid = isValid};
            return intValue;
        }

        private static IValue BuildUnsignedIntValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var value = GrabUnsignedLongValue(facilityValueItem.AdditionalProperties, "Value", true).Unpack();
            var uintValue = new UnsignedIntValue(valueId, timestamp, value, isEditable, UIntType.ReadOnly) {IsValid = isValid};
            return uintValue;
        }

        /// <exception cref="TemplateParserException">If mandatory property <c>Points</c> not found.</exception>
        private static IValue BuildPointArrayValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            // Value must be a JSON object. Anything else fails this cast, which the caller counts
            // as an other exception.
            var value = (JObject)GrabValue(facilityValueItem.AdditionalProperties, "Value", true);
            var pointsArray = value.GetValue("Points") as JArray;
            if (pointsArray == null)
            {
                throw new TemplateParserException("Mandatory JSON property Points not found or of unexpected type!");
            }

            // Each point is read through the UiPointValue DTO, which is also used for outgoing
            // points in ToBaseModel, and then copied into a Point array in the same order.
            var parsedPoints = pointsArray.Select(x => x.ToObject<UiPointValue>())
                .ToList();
            var resultPoints = new Point[parsedPoints.Count];
            for (var i = 0; i < parsedPoints.Count; i++)
            {
                var current = parsedPoints[i];
                resultPoints[i] = new Point(current.X, current.Y);
            }

            var pointArrayValue = new PointArrayValue(valueId, timestamp, resultPoints, isEditable) {IsValid = isValid};
            return pointArrayValue;
        }

        /// <exception cref="TemplateParserException">If the 'Value' could not be parsed.</exception>
        private static IValue BuildDateTimeValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var parsedAdditionalProperties = facilityValueItem.AdditionalProperties;
            var parsedTimestamp = GrabDateTimeValue(parsedAdditionalProperties, "Value", true).Unpack();
            // A DateTimeOffset built from a DateTime uses its Kind: UTC gets a zero offset, local
            // and unspecified get the local offset.
            var valueTimestamp = new DateTimeOffset(parsedTimestamp);
            var dateTimeValue = new DateTimeValue(valueId, timestamp, valueTimestamp, isEditable) {IsValid = isValid};
            return dateTimeValue;
        }

        private static IValue BuildStringListValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var parsedAdditionalProperties = facilityValueItem.AdditionalProperties;
            // The selected key is an int. The allowed keys are mandatory only for editable values.
            var value = GrabIntValue(parsedAdditionalProperties, "Value", true).Unpack();
            var possibleKeys = GrabIntArrayValue(parsedAdditionalProperties, "SelectablePossibleValues", isEditable);
            var selectionValue = new StringSelectionValue(valueId, timestamp, value, isEditable, possibleKeys) {IsValid = isValid};

            return selectionValue;
        }

        private static IValue BuildManualStringListValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var parsedAdditionalProperties = facilityValueItem.AdditionalProperties;
            var mode = GrabIntValue(parsedAdditionalProperties, "OperationMode", true).Unpack();

            // Only the field for the active mode is read; the other stays 0. Mode 0 with Value 3
            // gives value 3 and manual value 0.
            var value = 0;
            var manualValue = 0;
            ValueMode operationMode;
            if (mode == 0)
            {
                value = GrabIntValue(parsedAdditionalProperties, "Value", true).Unpack();
                operationMode = ValueMode.Automatic;
            }
            else if (mode == 1)
            {
                manualValue = GrabIntValue(parsedAdditionalProperties, "ManualValue", true).Unpack();
                operationMode = ValueMode.Manual;
            }
            else
            {
                throw new TemplateParserException($"Unknown operation mode integer '{mode}'");
            }

            var possibleKeys = GrabIntArrayValue(parsedAdditionalProperties, "SelectablePossibleValues", isEditable);
            var selectionValue = new ManualStringSelectionValue(valueId, timestamp, value, manualValue, operationMode, isEditable, possibleKeys) {IsValid = isValid};

            return selectionValue;
        }

        /// <exception cref="TemplateParserException">
        ///     If the 'Value' is not a <see cref="JObject" /> or the JSON conversion
        ///     failed.
        /// </exception>
        private static IValue BuildTimeScheduleValue(ValueItem facilityValueItem, DateTime timestamp)
        {
            GrabCommonValueProperties(facilityValueItem, out var valueId, out var isEditable, out var isValid);

            var value = GrabValue(facilityValueItem.AdditionalProperties, "Value", true);
            // The schedule must be a JSON object. Other token types are rejected before
            // deserialization.
            if (value is not JObject jObject)
            {
                throw new TemplateParserException($"Value for '{"Value"}' was of unexpected type. " +
                                                  $"Expected: '{nameof(JObject)}', Actual: '{value.GetType().Name}'. Caller: {nameof(BuildTimeScheduleValue)}");
            }

            Generated.UiStructure.TimeSchedule timeScheduleDto;
            try
            {
                timeScheduleDto = jObject.ToObject<Generated.UiStructure.TimeSchedule>();
                if (timeScheduleDto == null)
                {
                    // A null result is raised so the catch below wraps it into the same
                    // TemplateParserException as a real conversion error.
                    throw new JsonSerializationException("Failed to serialize time schedule.");
                }
            }
            catch (Exception ex)
            {
                throw new TemplateParserException(
                    $"Failed to convert '{nameof(JObject)}' to '{nameof(Generated.UiStructure.TimeSchedule)}'. Caller: {nameof(BuildTimeScheduleValue)}", ex);
            }

            // An empty schedule is allowed and only logged, and it yields an empty
            // TimeScheduleValue.
            if (timeScheduleDto.TimeFrames.Count == 0)
            {
                Logging.Logger.Default().Warn(
                    $"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTimeScheduleValue)}] Received time schedule without any time frames. An empty value will be the result.");
            }

            var timeFrames = new List<AbstractTimeFrame>(timeScheduleDto.TimeFrames.Count);
            foreach (var d in timeScheduleDto.TimeFrames)
            {
                var startPot = d.StartTime;
                var stopPot = d.StopTime;

                var startDay = CommonDefinitions.Weekday.GetDayOfWeekFromInt(startPot.WDay);
                // Hours and minutes are combined into minutes of the day. Hour 6 and Min 30 give
                // 390, the inverse of the split in ConvertToDto(DayOfWeek, int).
                var startTotalMinutes = startPot.Hour * 60 + startPot.Min;

                var endDay = CommonDefinitions.Weekday.GetDayOfWeekFromInt(stopPot.WDay);
                var endTotalMinutes = stopPot.Hour * 60 + stopPot.Min;

                timeFrames.Add(new TimeFrame(startDay, startTotalMinutes, endDay, endTotalMinutes));
            }

            var scheduleValue = new TimeScheduleValue(valueId, timestamp, timeFrames, isEditable) {IsValid = isValid};
            return scheduleValue;
        }

        /// <exception cref="TemplateParserException">If the FullName is null or empty. Usually a hint for a critical parsing error.</exception>
        private static void GrabCommonValueProperties(ValueItem valueItemDto, out string id, out bool isEditable, out bool isValid)
        {
            // The trimmed FullName is the value ID and must equal the descriptor ID built from the
            // same field.
            id = valueItemDto.FullName?.Trim();
            if (string.IsNullOrEmpty(id))
            {
                var msg = $"Value ID ('{nameof(ValueItem.FullName)}') was null empty. JSON:\n{valueItemDto.ToIndentedJson()}";
                Logging.Logger.Default().Fatal($"[{nameof(ModelApiDtoConverter)}.{nameof(GrabCommonValueProperties)}] {msg}");
                throw new TemplateParserException(msg);
            }

            var additionalProperties = valueItemDto.AdditionalProperties;
            // Editable is mandatory. IsInvalid is optional, so a missing flag means valid and
            // IsInvalid true means not valid.
            isEditable = GrabBoolValue(additionalProperties, "Editable", true).Unpack();
            var isInvalid = GrabBoolValue(additionalProperties, "IsInvalid", false);
            isValid = !(isInvalid ?? false);
        }

        private FloatValueDescriptor BuildFloatValueDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            var additionalProperties = parsedValue.AdditionalProperties;
            var valueCategory = parsedValue.ValueCategory;

            // The unit is optional. unitId is -1 when absent, and the text ID is null for unitless
            // values.
            var parsedUnit = GrabUnitValue(additionalProperties, "UnitId", "UnitTextId", false, out var unitId);
            var parsedDecimals = GrabIntValue(additionalProperties, "Decimal", true).Unpack();

            // Currently all parameters are read and writable.
            FloatValueDescriptor floatValueDescriptor;
            // Only parameters and manual values carry limits. Live values get a descriptor with
            // decimals and step -1 only.
            if (valueCategory is Generated.UiStructure.ValueCategory.Parameter or Generated.UiStructure.ValueCategory.ManualValue)
            {
                var parsedMin = GrabDoubleValue(additionalProperties, "Min", true).Unpack();
                var parsedMax = GrabDoubleValue(additionalProperties, "Max", true).Unpack();
                // Equal bounds, within 1e-6, are accepted but warned about, since they leave no
                // range to edit.
                if (Math.Abs(parsedMin - parsedMax) < 1e-6f)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildFloatValueDescriptor)}] Equal minimum and maximum {parsedMin} for '{valueId}'");
                }

                var step = GrabDoubleValue(additionalProperties, "StepWidth");
                var defaultValue = GrabDoubleValue(additionalProperties, "DefaultValue");

                // A missing default falls back to the minimum and a missing step to -1. Min 5, Max
                // 80 and nothing else give default 5 and step -1.
                floatValueDescriptor = new FloatValueDescriptor(valueId, parsedDecimals, parsedMin, parsedMax, defaultValue ?? parsedMin, step ?? -1);
                if (step != null)
                {
                    // A parsed step is also written through the StepWidth property, in addition to
                    // being passed to the constructor.
                    floatValueDescriptor.StepWidth = (double)step;
                }
            }
            else
            {
                floatValueDescriptor = new FloatValueDescriptor(valueId, parsedDecimals, -1);
            }

            ((IValueDescriptorWritable)floatValueDescriptor).UnitTextId = parsedUnit;
            ((IValueDescriptorWritable)floatValueDescriptor).UnitId = unitId;

            ApplyCommonValues(floatValueDescriptor, parsedValue, placeholderValues);

            return floatValueDescriptor;
        }

        private StringValueDescriptor BuildTextValueDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            var additionalProperties = parsedValue.AdditionalProperties;
            var valueCategory = parsedValue.ValueCategory;

            // The default caption may contain the component index placeholder, resolved with
            // placeholderValues.
            var defaultValue = GrabTextId(additionalProperties, "DefaultValue", false, placeholderValues);
            var correctedDefaultValue = defaultValue == null ? null : TextIdTokenizer.GetCorrectedTextId(defaultValue);

            if (correctedDefaultValue == null)
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildTextValueDescriptor)}] No default text ID found.");
                // A missing default becomes an empty constant text, so the descriptor never holds
                // a null default.
                correctedDefaultValue = new ConstantTextId("", false, false);
            }

            StringValueDescriptor stringValueDescriptor;
            // Only parameter texts need MinLength and MaxLength. Other categories get an unbounded
            // descriptor.
            if (valueCategory == Generated.UiStructure.ValueCategory.Parameter)
            {
                var minLength = GrabIntValue(additionalProperties, "MinLength", true).Unpack();
                var maxLength = GrabIntValue(additionalProperties, "MaxLength", true).Unpack();
                stringValueDescriptor = new TextValueDescriptor(valueId, correctedDefaultValue, minLength, maxLength);
            }
            else
            {
                stringValueDescriptor = new TextValueDescriptor(valueId, correctedDefaultValue);
            }

            ApplyCommonValues(stringValueDescriptor, parsedValue, placeholderValues);

            return stringValueDescriptor;
        }

        private StringValueDescriptor BuildStringValueDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            var additionalProperties = parsedValue.AdditionalProperties;

            var parsedMinLength = GrabIntValue(additionalProperties, "MinLength");
            var parsedMaxLength = GrabIntValue(additionalProperties, "MaxLength");

            // Both lengths must be present for the bounded constructor. One length alone is
            // ignored.
            StringValueDescriptor stringValueDescriptor = parsedMinLength != null && parsedMaxLength != null
                ? new StringValueDescriptor(valueId, (int)parsedMinLength, (int)parsedMaxLength)
                : new StringValueDescriptor(valueId);

            ApplyCommonValues(stringValueDescriptor, parsedValue, placeholderValues);

            return stringValueDescriptor;
        }

        private StringSelectionValueDescriptor BuildStringSelectionValueDescriptor(string valueId, ValueMetadata parsedValue,
            Dictionary<string, string> placeholderValues)
        {
            // PossibleValues is mandatory for selections.
            var parsedValues = GrabPossibleStringSelectionValues(parsedValue, "PossibleValues", true);

            var descriptor = new StringSelectionValueDescriptor(valueId, parsedValues);

            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            return descriptor;
        }

        private StringSelectionValueDescriptor BuildManualStringSelectionValueDescriptor(string valueId, ValueMetadata parsedValue,
            Dictionary<string, string> placeholderValues)
        {
            var parsedValues = GrabPossibleStringSelectionValues(parsedValue, "PossibleValues", true);

            var descriptor = new ManualStringSelectionValueDescriptor(valueId, parsedValues);

            // The overrides below must come after ApplyCommonValues, which would otherwise reset
            // category, overridability and write permission.
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            var writableDescriptor = (IValueDescriptorWritable)descriptor;
            writableDescriptor.ValueCategory = ValueCategory.ManualValue;
            // Regular components lose overridability here even when ApplyCommonValues set it for
            // the ManualValue category. Hardware components get it, with License write permission.
            writableDescriptor.IsOverridable = _isParsingComponentWithForcableValues;
            writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.License : descriptor.WritePermission;

            return descriptor;
        }

        private BooleanValueDescriptor BuildBooleanValueDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            // The default is optional. Without it the descriptor's parameterless default
            // constructor is used.
            var parsedDefaultValue = GrabBoolValue(parsedValue.AdditionalProperties, "DefaultValue");

            BooleanValueDescriptor descriptor = parsedDefaultValue != null
                ? new BooleanValueDescriptor(valueId, (bool)parsedDefaultValue)
                : new BooleanValueDescriptor(valueId);

            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            return descriptor;
        }

        private DigitalValueDescriptor BuildManualBooleanValueDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            var descriptor = new DigitalValueDescriptor(valueId);

            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            var writableDescriptor = (IValueDescriptorWritable)descriptor;
            // The same override pattern as the manual selection: the forcable flag decides
            // overridability and License permission, and the category is always ManualValue.
            writableDescriptor.IsOverridable = _isParsingComponentWithForcableValues;
            writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.License : descriptor.WritePermission;
            writableDescriptor.ValueCategory = ValueCategory.ManualValue;

            return descriptor;
        }

        private FloatValueDescriptor BuildManualNumberParameterDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            // Shared by the plain, directional and target-position manual number types, all built
            // as float descriptors first.
            var descriptor = BuildFloatValueDescriptor(valueId, parsedValue, placeholderValues);

            var writableDescriptor = (IValueDescriptorWritable)descriptor;
            // These overrides replace what ApplyCommonValues inside BuildFloatValueDescriptor set,
            // so regular components never get overridable manual numbers.
            writableDescriptor.IsOverridable = _isParsingComponentWithForcableValues;
            writableDescriptor.WritePermission = _isParsingComponentWithForcableValues ? Permission.License : descriptor.WritePermission;
            writableDescriptor.ValueCategory = ValueCategory.ManualValue;

            return descriptor;
        }

        private IntValueDescriptor BuildIntValueDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            var additionalProperties = parsedValue.AdditionalProperties;
            var valueCategory = parsedValue.ValueCategory;

            var parsedUnit = GrabUnitValue(additionalProperties, "UnitId", "UnitTextId", false, out var unitId);

            // A missing step becomes -1 for signed descriptors. The unsigned builder below uses 0,
            // since an unsigned step cannot hold -1.
            var parsedStep = GrabLongValue(additionalProperties, "StepWidth") ?? -1;

            // Currently all parameters are read and writable.
            IntValueDescriptor intValueDescriptor;
            if (valueCategory is Generated.UiStructure.ValueCategory.Parameter or Generated.UiStructure.ValueCategory.ManualValue)
            {
                var parsedMin = GrabLongValue(additionalProperties, "Min", true).Unpack();
                var parsedMax = GrabLongValue(additionalProperties, "Max", true).Unpack();
                if (parsedMin == parsedMax)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildIntValueDescriptor)}] Equal minimum and maximum {parsedMin} for '{valueId}'");
                }

                var defaultValue = GrabLongValue(additionalProperties, "DefaultValue");

                // As with floats, a missing default falls back to the minimum.
                intValueDescriptor = new IntValueDescriptor(valueId, parsedMin, parsedMax, defaultValue ?? parsedMin, parsedStep);
            }
            else
            {
                intValueDescriptor = new IntValueDescriptor(valueId, parsedStep);
            }

            ((IValueDescriptorWritable)intValueDescriptor).UnitTextId = parsedUnit;
            ((IValueDescriptorWritable)intValueDescriptor).UnitId = unitId;

            ApplyCommonValues(intValueDescriptor, parsedValue, placeholderValues);

            return intValueDescriptor;
        }

        private UnsignedIntValueDescriptor BuildUnsignedIntValueDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            var additionalProperties = parsedValue.AdditionalProperties;
            var valueCategory = parsedValue.ValueCategory;

            var parsedUnit = GrabUnitValue(additionalProperties, "UnitId", "UnitTextId", false, out var unitId);

            // A missing step defaults to 0.
            var parsedStep = GrabUnsignedLongValue(additionalProperties, "StepWidth") ?? 0;

            // Currently all parameters are read and writable.
            UnsignedIntValueDescriptor unsignedIntValueDescriptor;
            if (valueCategory is Generated.UiStructure.ValueCategory.Parameter or Generated.UiStructure.ValueCategory.ManualValue)
            {
                var parsedMin = GrabUnsignedLongValue(additionalProperties, "Min", true).Unpack();
                var parsedMax = GrabUnsignedLongValue(additionalProperties, "Max", true).Unpack();
                if (parsedMin == parsedMax)
                {
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildUnsignedIntValueDescriptor)}] Equal minimum and maximum {parsedMin} for '{valueId}'");
                }

                var defaultValue = GrabUnsignedLongValue(additionalProperties, "DefaultValue");

                // As with the signed variant, a missing default falls back to the minimum.
                unsignedIntValueDescriptor = new UnsignedIntValueDescriptor(valueId, parsedMin, parsedMax, defaultValue ?? parsedMin, parsedStep);
            }
            else
            {
                unsignedIntValueDescriptor = new UnsignedIntValueDescriptor(valueId, parsedStep);
            }

            ((IValueDescriptorWritable)unsignedIntValueDescriptor).UnitTextId = parsedUnit;
            ((IValueDescriptorWritable)unsignedIntValueDescriptor).UnitId = unitId;

            ApplyCommonValues(unsignedIntValueDescriptor, parsedValue, placeholderValues);

            return unsignedIntValueDescriptor;
        }

        private PointArrayValueDescriptor BuildPointArrayValueDescriptor(string valueId, ValueMetadata parsedValue,
            Dictionary<string, string> placeholderValues, Generated.UiStructure.Component parsedComponent)
        {
            var additionalProperties = parsedValue.AdditionalProperties;

            // Each axis has its own optional unit ID and unit text ID properties.
            var parsedXAxisUnit = GrabUnitValue(additionalProperties, "XUnitId", "XUnitTextId", false, out var xAxisUnitId);

            var parsedYAxisUnit = GrabUnitValue(additionalProperties, "YUnitId", "YUnitTextId", false, out var yAxisUnitId);

            var xAxisMin = GrabDoubleValue(additionalProperties, "XMin", true).Unpack();
            var xAxisMax = GrabDoubleValue(additionalProperties, "XMax", true).Unpack();
            var yAxisMin = GrabDoubleValue(additionalProperties, "YMin", true).Unpack();
            var yAxisMax = GrabDoubleValue(additionalProperties, "YMax", true).Unpack();

            // Both ranges must be strictly increasing. XMin 20 with XMax 20 throws, and
            // BuildValueDescriptors counts this as a parser exception and drops the descriptor.
            if (xAxisMin >= xAxisMax || yAxisMin >= yAxisMax)
            {
                throw new TemplateParserException($"Invalid axis ranges for point array value descriptor: x-axis: [min={xAxisMin}, max={xAxisMax}], y-axis: [min={yAxisMin}, max={yAxisMax}]");
            }

            // The points ID always stays null. The other three IDs are filled only for heating
            // circuits.
            var pointsId = (string)null;
            var manualPointsId = (string)null;
            var floatValueDescriptorMinId = (string)null;
            var floatValueDescriptorMaxId = (string)null;

            var pointArrayValueType = PointArrayValueType.Curve;
            // The raw type string is compared, not the mapped ComponentType. Index 1 gives IDs
            // such as "HeatingCircuit.1.maxFlowTempDegC", which must match FullNames in the same
            // template.
            if (parsedComponent.Type == "HeatingCircuit")
            {
                pointArrayValueType = PointArrayValueType.Heatcurve;
                floatValueDescriptorMaxId = $"{parsedComponent.Type}.{parsedComponent.ComponentIndex}.maxFlowTempDegC";
                floatValueDescriptorMinId = $"{parsedComponent.Type}.{parsedComponent.ComponentIndex}.minFlowTempDegC";
                manualPointsId = $"{parsedComponent.Type}.{parsedComponent.ComponentIndex}.maxHeatingOutsideTempDegC";
            }

            var descriptor = new PointArrayValueDescriptor(valueId, pointsId, manualPointsId, floatValueDescriptorMinId, floatValueDescriptorMaxId)
            {
                VisualizationType = pointArrayValueType,
                XAxisUnitId = xAxisUnitId,
                YAxisUnitId = yAxisUnitId,
                XAxisUnitTextId = parsedXAxisUnit,
                YAxisUnitTextId = parsedYAxisUnit,
                XAxisMin = xAxisMin,
                XAxisMax = xAxisMax,
                YAxisMin = yAxisMin,
                YAxisMax = yAxisMax,
                XAxisLabelTextId = new ConstantTextId("Außen"),
                YAxisLabelTextId = new ConstantTextId("Vorlauf"),
            };

            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            return descriptor;
        }

        private DateTimeValueDescriptor BuildDateTimeDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            var descriptor = new DateTimeValueDescriptor(valueId);
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            return descriptor;
        }

        private TimeScheduleValueDescriptor BuildTimeScheduleValueDescriptor(string valueId, ValueMetadata parsedValue, Dictionary<string, string> placeholderValues)
        {
            // ApplyCommonValues runs first because its category is then replaced with Schedule.
            var descriptor = new TimeScheduleValueDescriptor(valueId);
            ApplyCommonValues(descriptor, parsedValue, placeholderValues);

            // Since the schedule view is different from every other -> Add/Remove times is currently always enabled for ALL timeschedues
            ((IValueDescriptorWritable)descriptor).ValueCategory = ValueCategory.Schedule;

            return descriptor;
        }

        /// <summary>
        ///     Applies the properties common to all value descriptors (texts, permissions and value category).
        /// </summary>
        /// <param name="valueDescriptor">The value descriptor to update.</param>
        /// <param name="parsedValue">The parsed value metadata.</param>
        /// <param name="placeholderValues">The placeholder values for text ID substitutions.</param>
        /// <exception cref="TemplateParserException">If the value category is unknown.</exception>
        private void ApplyCommonValues(IValueDescriptor valueDescriptor, ValueMetadata parsedValue, IReadOnlyDictionary<string, string> placeholderValues)
        {
            var additionalProperties = parsedValue.AdditionalProperties;
            // TextId, the fully qualified text ID and the placeholders resolve the same way for
            // every descriptor type.
            var captionTextId = GrabTextId(additionalProperties, "TextId", true, placeholderValues);
            var infoTextId = string.IsNullOrWhiteSpace(parsedValue.InfoTextId) ? null : TextIdTokenizer.Parse(parsedValue.InfoTextId);
            var fullQualifiedTextId = GrabTextId(additionalProperties, "FullQualifiedTextId", false, placeholderValues);
            // Read and write permissions map through the same enum tables. None becomes SwitchUser
            // and unmapped values throw ArgumentOutOfRangeException.
            var readPermission = ConvertPermission(parsedValue.ReadPermission);
            var writePermission = ConvertPermission(parsedValue.WritePermission);
            var parsedValueCategory = parsedValue.ValueCategory;

            var isOverridable = false;
            ValueCategory valueCategory;
            // LiveValue and ManualValue both become the ManualValue category, but only ManualValue
            // is overridable. Any other category throws and drops the descriptor.
            switch (parsedValueCategory)
            {
                case Generated.UiStructure.ValueCategory.Parameter:
                    valueCategory = ValueCategory.Parameter;
                    break;
                case Generated.UiStructure.ValueCategory.LiveValue:
                    valueCategory = ValueCategory.ManualValue;
                    break;
                case Generated.UiStructure.ValueCategory.ManualValue:
                    isOverridable = true;
                    valueCategory = ValueCategory.ManualValue;
                    break;
                default:
                    throw new TemplateParserException($"Unknown value category: {parsedValueCategory}");
            }

            var writableDescriptor = (IValueDescriptorWritable)valueDescriptor;
            writableDescriptor.ReadPermission = readPermission;
            writableDescriptor.WritePermission = writePermission;
            writableDescriptor.ValueCategory = valueCategory;
            writableDescriptor.IsOverridable = isOverridable;

            if (captionTextId.IsNullOrEmpty())
            {
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(ApplyCommonValues)}] Text ID was null or empty! JSON:\n{parsedValue.ToIndentedJson()}");
                // An empty caption falls back to the trimmed Name as constant text, or to
                // "<null-text-id>" if the name is missing too.
                captionTextId = new ConstantTextId(GrabStringValue(additionalProperties, "Name", true)?.Trim() ?? "<null-text-id>");
            }
            else
            {
                captionTextId = TextIdTokenizer.GetCorrectedTextId(captionTextId);
            }

            if (!infoTextId.IsNullOrEmpty())
            {
                // Info texts are corrected with the "info-" prefix argument; caption texts use
                // none.
                infoTextId = TextIdTokenizer.GetCorrectedTextId(infoTextId, "info-");
            }

            writableDescriptor.CaptionTextId = captionTextId;
            writableDescriptor.InfoTextId = infoTextId;
            writableDescriptor.FullQualifiedCaptionTextId = TextIdTokenizer.GetCorrectedTextId(fullQualifiedTextId);
        }

        /// <summary>
        ///     Gets the unit value with the specified parameters from the provided properties.
        /// </summary>
        /// <param name="additionalProperties">The additional properties to get the value from.</param>
        /// <param name="idName">The name of the unit id property.</param>
        /// <param name="textIdName">The name of the unit text id property.</param>
        /// <param name="isMandatory">If <c>true</c> <see cref="TextId" /> must be defined.</param>
        /// <param name="unitId">Retrieves the aparts unit ID if found. Otherwise set to -1.</param>
        /// <param name="caller">The name of the caller (will be set by the JIT).</param>
        /// <returns>The unit <see cref="TextId" /> if defined. Otherwise (for MU, 1, etc.) returns <c>null</c>.</returns>
        private static ITextId GrabUnitValue(IDictionary<string, object> additionalProperties, string idName, string textIdName, bool isMandatory,
            out int unitId, [CallerMemberName] string caller = null)
        {
            // A missing unit ID becomes -1. ShouldIncludeUnit then decides whether the unit text
            // is looked up at all.
            var value = GrabIntValue(additionalProperties, idName, isMandatory, caller);
            unitId = value ?? -1;

            // MU shows the point and no text-id at the end of the value
            if (!CommonDefinitions.Units.ShouldIncludeUnit(value))
            {
                return null;
            }

            var unitTextId = GrabTextId(additionalProperties, textIdName, isMandatory, caller);
            // A unit without a text ID is treated as unitless instead of failing.
            if (unitTextId == null)
            {
                return null;
            }

            unitTextId = TextIdTokenizer.GetCorrectedTextId(unitTextId);

            return unitTextId;
        }

        /// <summary>
        ///     Grabs the possible values from the parsed <see cref="ValueMetadata" />.
        /// </summary>
        /// <param name="parsedValue">The parsed value.</param>
        /// <param name="name">The name of the possible values property.</param>
        /// <param name="isMandatory">If <c>true</c> then a <see cref="MandatoryValueException" /> will be thrown for invalid input.</param>
        /// <param name="caller">The calling member name.</param>
        /// <exception cref="TemplateParserException">If an unexpected exception occurs.</exception>
        /// <exception cref="MandatoryValueException">If no possible values are provided.</exception>
        /// <exception cref="TemplateParserException">
        ///     If the JSON string could not be converted or had unexpected overall
        ///     structure type.
        /// </exception>
        private IReadOnlyDictionary<int, StringSelectionOption> GrabPossibleStringSelectionValues(ValueMetadata parsedValue, string name, bool isMandatory,
            [CallerMemberName] string caller = null)
        {
            // A missing list yields an empty dictionary with a warning. A present value that is
            // not an array throws below.
            var possibleValues = GrabValue(parsedValue.AdditionalProperties, name, isMandatory, caller);
            if (possibleValues == null)
            {
                var msg = "Possible value selection was null. Caller: " + caller;
                Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(GrabPossibleStringSelectionValues)}] {msg}");
                return new Dictionary<int, StringSelectionOption>(0);
            }

            PossibleValue[] values;
            try
            {
                // The cast yields null for non-arrays, which is reported as unexpected type.
                // Deserialization errors are wrapped with the caller name.
                values = (possibleValues as JArray)?.ToObject<PossibleValue[]>();
            }
            catch (Exception ex)
            {
                throw new TemplateParserException("Failed to convert JArray to possible value array. Caller: " + caller, ex);
            }

            if (values == null)
            {
                throw new TemplateParserException($"Possible value array was of unexpected type '{possibleValues.GetType().Name}' Caller: " + caller);
            }

            var result = new Dictionary<int, StringSelectionOption>(values.Length);
            foreach (var possibleValue in values)
            {
                var key = possibleValue.Value;

                // The text ID is parsed and corrected first and then replaced if the raw text was
                // blank.
                var textId = TextIdTokenizer.Parse(possibleValue.TextId);
                textId = TextIdTokenizer.GetCorrectedTextId(textId);

                if (string.IsNullOrWhiteSpace(possibleValue.TextId))
                {
                    var json = parsedValue.ToIndentedJson();
                    Logger.Warn($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringSelectionValueDescriptor)}] '{nameof(PossibleValue.TextId)}' is empty. JSON:\n{json}");
                    // Key 3 without text gets the constant caption "Value 3 (no text-ID)".
                    textId = new ConstantTextId($"Value {key} (no text-ID)");
                }

                var iconId = possibleValue.IconId;
                // The per-option write permission is optional. Missing means default(Permission)
                // in the option.
                var writePermission = ConvertPermission(possibleValue.WritePermission, false);

                var optionDescription = new StringSelectionOption(key, textId, iconId, writePermission ?? default);
                // On duplicate keys the first option is kept and the later one only logged.
                if (!result.TryAdd(optionDescription.Key, optionDescription))
                {
                    Logger.Error($"[{nameof(ModelApiDtoConverter)}.{nameof(BuildStringSelectionValueDescriptor)}] " +
                                 $"Duplicate selection key found: '{possibleValue.Value}', ID: {possibleValue._Id}");
                }
            }

            return result;
        }

        /// <summary>
        ///     Converts the specified DTO into the corresponding BO permission.
        /// </summary>
        /// <param name="parsedPermission">The parsed permission.</param>
        /// <param name="isMandatory">Indicates whether the value is mandatory or not.</param>
        /// <param name="caller">The calling method.</param>
        /// <exception cref="MandatoryValueException">If the value is mandatory but <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">If the converter is not implemented for <paramref name="parsedPermission" />.</exception>
        /// <returns>The <see cref="Permission" />.</returns>
        private static Permission? ConvertPermission(PossibleValueWritePermission? parsedPermission, bool isMandatory, [CallerMemberName] string caller = null)
        {
            // A null permission throws only when it is mandatory and otherwise returns null, which
            // the caller replaces with a default.
            if (parsedPermission == null)
            {
                if (isMandatory)
                {
                    throw new MandatoryValueException("Mandatory permissions was null! Caller: " + caller);
                }

                return null;
            }

            Permission result;
            // None and INVALID both become SwitchUser, the same as the other permission tables.
            switch (parsedPermission.Value)
            {
                case PossibleValueWritePermission.Customer:
                    result = Permission.Customer;
                    break;
                case PossibleValueWritePermission.Expert:
                    result = Permission.Expert;
                    break;
                case PossibleValueWritePermission.Service:
                    result = Permission.Service;
                    break;
                case PossibleValueWritePermission.Developer:
                    result = Permission.Developer;
                    break;
                case PossibleValueWritePermission.None:
                    result = Permission.SwitchUser;
                    break;
                case PossibleValueWritePermission.INVALID:
                    result = Permission.SwitchUser;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(parsedPermission));
            }

            return result;
        }

        /// <summary>
        ///     Converts the specified DTO into the corresponding BO permission.
        /// </summary>
        /// <param name="readPermission">The parsed permission.</param>
        /// <returns>The <see cref="Permission" />.</returns>
        private static Permission ConvertPermission(ReadPermission readPermission)
        {
            // Unlike the component table below, ReadPermission has no INVALID case. Any unlisted
            // value throws.
            return readPermission switch
            {
                ReadPermission.Customer => Permission.Customer,
                ReadPermission.Service => Permission.Service,
                ReadPermission.Developer => Permission.Developer,
                ReadPermission.Expert => Permission.Expert,
                ReadPermission.None => Permission.SwitchUser,
                _ => throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, $"Mapping for permission '{readPermission}' not implemented!")
            };
        }

        /// <summary>
        ///     Converts the specified DTO into the corresponding BO permission.
        /// </summary>
        /// <param name="readPermission">The parsed permission.</param>
        /// <returns>The <see cref="Permission" />.</returns>
        private static Permission ConvertPermission(ComponentReadPermission readPermission)
        {
            // INVALID maps to SwitchUser like None.
            return readPermission switch
            {
                ComponentReadPermission.Customer => Permission.Customer,
                ComponentReadPermission.Service => Permission.Service,
                ComponentReadPermission.Developer => Permission.Developer,
                ComponentReadPermission.Expert => Permission.Expert,
                ComponentReadPermission.None => Permission.SwitchUser,
                ComponentReadPermission.INVALID => Permission.SwitchUser,
                _ => throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, $"Mapping for permission '{readPermission}' not implemented!")
            };
        }

        /// <summary>
        ///     Converts the specified DTO into the corresponding BO permission.
        /// </summary>
        /// <param name="writePermission">The parsed permission.</param>
        /// <returns>The <see cref="Permission" />.</returns>
        private static Permission ConvertPermission(WritePermission writePermission)
        {
            // Write permissions map like read permissions. Any unlisted value throws
            // ArgumentOutOfRangeException.
            return writePermission switch
            {
                WritePermission.Customer => Permission.Customer,
                WritePermission.Service => Permission.Service,
                WritePermission.Developer => Permission.Developer,
                WritePermission.Expert => Permission.Expert,
                WritePermission.None => Permission.SwitchUser,
                _ => throw new ArgumentOutOfRangeException(nameof(writePermission), writePermission, $"Mapping for permission '{writePermission}' not implemented!")
            };
        }

        private static Submenu[] GrabSubmenus(IDictionary<string, object> additionalProperties, string name, bool isMandatory,
            [CallerMemberName] string caller = null)
        {
            // A missing entry returns null. Callers fall back to an empty sequence with ??.
            var obj = GrabValue(additionalProperties, name, isMandatory, caller);
            if (obj == null)
            {
                return null;
            }

            Submenu[] submenus;
            try
            {
                // The "as" cast yields null for non-arrays, which is reported as unexpected type.
                // Json.NET conversion errors are wrapped with the caller name.
                submenus = (obj as JArray)?.ToObject<Submenu[]>();
            }
            catch (Exception ex)
            {
                throw new TemplateParserException("Failed to convert JArray to submenu array. Caller: " + caller, ex);
            }

            if (submenus == null)
            {
                throw new TemplateParserException($"Submenu array was of unexpected type '{obj.GetType().Name}' Caller: " + caller);
            }

            return submenus;
        }

        private static ValueRefMenu[] GrabValueRefMenus(IDictionary<string, object> additionalProperties, string name, bool isMandatory,
            [CallerMemberName] string caller = null)
        {
            // The same pattern as GrabSubmenus, for the value references of a menu.
            var obj = GrabValue(additionalProperties, name, isMandatory, caller);
            if (obj == null)
            {
                return null;
            }

            ValueRefMenu[] result;
            try
            {
                result = (obj as JArray)?.ToObject<ValueRefMenu[]>();
            }
            catch (Exception ex)
            {
                throw new TemplateParserException("Failed to convert JArray to value ref menu array. Caller: " + caller, ex);
            }

            if (result == null)
            {
                throw new TemplateParserException($"Value ref menu array was of unexpected type '{obj.GetType().Name}' Caller: " + caller);
            }

            return result;
        }

        private static string GetParseInitialValuesSummary(int facilityValuesCounter, int parsedValuesCounter, int mandatoryValueViolationCounter,
            int duplicateValueIdCounter, int parserExceptionCounter, int otherExceptionCounter)
        {
            var result = new StringBuilder();
            // Labels are left-aligned in a 35-character column, for example "- Count of parsed
            // values" padded to 35 characters followed by ": 8/10".
            result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed values",
                    parsedValuesCounter, facilityValuesCounter)
                .AppendLine();

            // Zero-valued counters are left out, so a clean parse shows only the ratio line.
            if (mandatoryValueViolationCounter != 0)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Mandatory value violations",
                        mandatoryValueViolationCounter)
                    .AppendLine();
            }

            if (duplicateValueIdCounter != 0)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Found duplicate value IDs",
                        duplicateValueIdCounter)
                    .AppendLine();
            }

            if (parserExceptionCounter != 0)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of parser exceptions", parserExceptionCounter)
                    .AppendLine();
            }

            if (otherExceptionCounter != 0)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of other exceptions", otherExceptionCounter)
                    .AppendLine();
            }

            return result.ToString();
        }

        private static string GetParseComponentsSummary(int componentsCounter, int parsedComponentsCounter, int mandatoryValueViolationCounter,
            int valueMetadataCounter, int parsedValueMetadataCounter, int duplicateValueIdCounter, int parserExceptionCounter, int otherExceptionCounter)
        {
            var result = new StringBuilder();
            // Both ratios are always printed. Components are almost always complete, so the value
            // metadata ratio shows the real losses.
            result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed components", parsedComponentsCounter, componentsCounter)
                .AppendLine();
            result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}/{2}", "- Count of parsed value metadata", parsedValueMetadataCounter,
                    valueMetadataCounter)
                .AppendLine();

            // As in the value summary, only non-zero problem counters appear.
            if (mandatoryValueViolationCounter != 0)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Mandatory value violations",
                        mandatoryValueViolationCounter)
                    .AppendLine();
            }

            if (duplicateValueIdCounter != 0)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Found duplicate value IDs",
                        duplicateValueIdCounter)
                    .AppendLine();
            }

            if (parserExceptionCounter != 0)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of parser exceptions", parserExceptionCounter)
                    .AppendLine();
            }

            if (otherExceptionCounter != 0)
            {
                result.AppendFormat(CultureInfo.InvariantCulture, "{0,-35}: {1}", "- Count of other exceptions", otherExceptionCounter)
                    .AppendLine();
            }

            return result.ToString();
        }
    }
}
