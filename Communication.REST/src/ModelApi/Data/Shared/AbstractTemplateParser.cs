/*
 * Base class for versioned UI template parsers. It loads a JSON schema from an embedded assembly
 * resource, validates incoming UI template JSON against that schema, and logs a detailed,
 * line-referenced report when validation fails. Parsing language files, UI structures, export
 * metadata and error logs is left to derived classes. InitializeAsync must succeed before
 * ValidateUiTemplateJson is useful, because the schema field is filled only there. Derived parsers
 * read loosely typed dictionary values through the protected Grab helpers; each one calls
 * GrabValue for the presence checks, then coerces the raw object into a typed result or throws.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared.Dto;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.State;
using Communication.REST.Utils;
using Logging;
using log4net;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using NJsonSchema.Validation;
using NJsonSchema.Validation.FormatValidators;
using ValueCategory = Communication.Common.Values.ValueCategory;

#endregion

namespace Communication.REST.ModelApi.Data.Shared
{
    /// <summary>
    /// Subclasses supply the concrete parse methods and pass in the schema resource name for their
    /// version; this base owns schema loading, validation and the typed value extraction helpers
    /// they share.
    /// </summary>
    internal abstract class AbstractTemplateParser : ITemplateParser
    {
        #region Private members

        /// <summary>
        /// Built once in the constructor with any custom format validators, and reused for every
        /// validation call.
        /// </summary>
        private readonly JsonSchemaValidator _validator;
        private readonly string _uiTemplateSchemaResource;
        /// <summary>
        /// Not readonly because it is assigned in InitializeAsync rather than in the constructor;
        /// it stays null until that call succeeds.
        /// </summary>
        private JsonSchema _uiTemplateSchema;

        #endregion

        #region Protected members

        protected readonly ILog Logger;

        #endregion

        #region Public properties

        /// <summary>
        /// The template version this parser handles; the constructor rejects null, so it is always
        /// set.
        /// </summary>
        public Version Version { get; }

        #endregion

        /// <summary>
        /// The schema resource name must be non-blank and the version non-null, otherwise
        /// construction throws. The context may be null, in which case the default logger is used.
        /// </summary>
        protected AbstractTemplateParser(Context context, Version version, string uiTemplateSchemaResource, params IFormatValidator[] customValidators)
        {
            if (string.IsNullOrWhiteSpace(uiTemplateSchemaResource))
            {
                throw new ArgumentException("UI Template schema resource was null or empty.", nameof(uiTemplateSchemaResource));
            }

            // Falls back to the default logger both when no context is given and when the context
            // carries no logger.
            Logger = context?.Logger ?? Logging.Logger.Default();
            Version = version ?? throw new ArgumentNullException(nameof(version));
            _uiTemplateSchemaResource = uiTemplateSchemaResource;
            // Extra format validators let the schema's format keywords be checked by custom rules
            // on top of the library's built-in ones.
            _validator = new JsonSchemaValidator(customValidators);
        }

        #region Public methods

        /// <summary>
        /// Returns true only when the schema resource was found, read and parsed. Any exception is
        /// logged as fatal and turned into false instead of being rethrown, so callers must check
        /// the result.
        /// </summary>
        public virtual async Task<bool> InitializeAsync()
        {
            try
            {
                // A missing or empty resource makes GetJsonSchemaAsync throw
                // FileNotFoundException, which ends up in the catch below as a false result.
                _uiTemplateSchema = await GetJsonSchemaAsync(_uiTemplateSchemaResource).ConfigureAwait(false);

                return _uiTemplateSchema != null;
            }
            catch (Exception ex)
            {
                Logger.Fatal($"[{nameof(AbstractTemplateParser)}.{nameof(InitializeAsync)}] An error occurred.", ex);

                return false;
            }
        }

        public abstract IReadOnlyDictionary<TextId, string> ToLanguageFile(string languageFileJson);

        /// <inheritdoc />
        public bool ValidateUiTemplateJson(JObject uiTemplateJson)
        {
            // A null document is reported and rejected here, before the validator is ever reached.
            if (uiTemplateJson is null)
            {
                Logger.Error($"[{nameof(AbstractTemplateParser)}.{nameof(ValidateUiTemplateJson)}] UI template json was null or empty.");

                return false;
            }

            // Validation runs against the schema loaded by InitializeAsync, so that call must have
            // completed first.
            var isValid = Validate(uiTemplateJson, _uiTemplateSchema, out var validationErrors);

            if (!isValid)
            {
                // The formatted JSON text is produced only on failure. The error report numbers
                // its excerpts by line in this text, so it has to be the same serialization the
                // validator's line info refers to.
                var json                = uiTemplateJson.ToString();
                var validationErrorsStr = GetValidationErrorLogMessage(validationErrors, _uiTemplateSchema, in json);
                Logger.Error($"[{nameof(AbstractTemplateParser)}.{nameof(ValidateUiTemplateJson)}] UI template json was invalid.\n{validationErrorsStr}");
            }

            return isValid;
        }

        public abstract UiStructure ParseUiStructureJson(JObject uiStructure, DateTime valuesTimestamp, IReadOnlyDictionary<TextId, string> languageFile);

        public abstract FileExportMetaData ParseExportMetaData(JObject metaDataJson);

        public abstract List<ErrorLogEntry> ParseErrorLogs(JObject errorLogsJson);

        #endregion

        #region Private methods

        /// <summary>
        /// Gets a JsonSchema instance by its fully-qualified file path.
        /// </summary>
        /// <param name="filePath">The full file path.</param>
        /// <returns>The <see cref="JsonSchema"/> instance.</returns>
        private static async Task<JsonSchema> GetJsonSchemaAsync(string filePath)
        {
            // The argument is an embedded resource name, not a path on disk; it is looked up in
            // the manifest of the executing assembly.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("File path was null or empty!");
            }

            string schemaContent = null;
            var assembly = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream yields null when no resource has that exact name. The
            // content then stays null and the emptiness check below reports it as not found.
            var stream = assembly.GetManifestResourceStream(filePath);
            try
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        schemaContent = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                }

                // Covers both a missing resource and an empty one, so an empty schema is never
                // handed to the parser.
                if (string.IsNullOrEmpty(schemaContent))
                {
                    throw new FileNotFoundException("JSON schema file not found.", filePath);
                }

                var schema = await JsonSchema.FromJsonAsync(schemaContent).ConfigureAwait(false);
                // When the parsed schema has no Id, the raw "$id" property is read from the JSON
                // and copied in. The Id is printed in the header of validation error reports,
                // which show "--" when it is absent.
                if (schema is not null && string.IsNullOrEmpty(schema.Id))
                {
                    var jObj = JObject.Parse(schemaContent);
                    var idFromSchema = jObj.SelectToken("$id")?.ToString();
                    if (!string.IsNullOrEmpty(idFromSchema))
                    {
                        schema.Id = idFromSchema;
                    }
                }

                return schema;
            }
            finally
            {
                // The finally block releases the resource stream even when reading or schema
                // parsing throws.
                if (stream != null)
                {
                    await stream.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Validates JSON data against a JSON schema.
        /// </summary>
        /// <param name="jsonData">The JSON data represented as a <see cref="JToken"/>.</param>
        /// <param name="schema">The <see cref="JsonSchema"/> used for validation.</param>
        /// <param name="validationErrors">
        /// An out parameter that will contain any validation error messages or <b><c>null</c></b> if the validation was successful or if an error occurred.
        /// </param>
        /// <returns><b><c>true</c></b> if the provided JSON data was valid or if an error occurred, <b><c>false</c></b> otherwise.</returns>
        private bool Validate(JToken jsonData, JsonSchema schema, out ICollection<ValidationError> validationErrors)
        {
            // Any non-empty error collection counts as invalid; the errors are handed back so the
            // caller can format them.
            validationErrors = _validator.Validate(jsonData, schema);
            return validationErrors.Count == 0;
        }

        #endregion
        
        #region Protected helpers

        /// <summary>
        /// When the key is missing, TryGetValue leaves value null, so an optional lookup simply
        /// returns null. Mandatory lookups throw for both a missing key and a present null value.
        /// The caller name, filled in by the compiler, is put into the message.
        /// </summary>
        protected static object GrabValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            // The two checks are separate so the exception text tells a missing key apart from a
            // key mapped to null.
            if (!dict.TryGetValue(key, out var value) && isMandatory)
            {
                throw new MandatoryValueException("Key '" + key + "' not found. Caller: " + caller);
            }

            if (value == null && isMandatory)
            {
                throw new MandatoryValueException("Value for '" + key + "' was null. Caller: " + caller);
            }

            return value;
        }

        /// <summary>
        /// Returns the value only if it already is a string; numbers or other types are not
        /// converted but rejected with a TemplateParserException.
        /// </summary>
        protected static string GrabStringValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value == null)
            {
                return null;
            }

            if (value is not string asString)
            {
                throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'string', Actual: '{value.GetType().Name}'. Caller: {caller}");
            }

            return asString;
        }

        /// <summary>
        /// Extracts a <see cref="TextId"/> having format "I/namespace/value" using <see cref="TextIdTokenizer.Parse(string,IReadOnlyDictionary{string,string})"/>.
        /// </summary>
        /// <param name="dict">The source dictionary.</param>
        /// <param name="key">The key to extract the string for.</param>
        /// <param name="isMandatory">Whether the value must be present or can be <b><c>null</c></b></param>
        /// <param name="caller">The name of the caller (optional, but usually set via <see cref="CallerMemberNameAttribute"/> for diagnostic purposes).</param>
        /// <returns>The <see cref="TextId"/> instance or <b><c>null</c></b> if the underlying value was <b><c>null</c></b> and <paramref name="isMandatory"/> was <b><c>false</c></b>.</returns>
        protected static ITextId GrabTextId(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value == null)
            {
                return null;
            }

            if (value is not string stringValue)
            {
                throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'string', Actual: '{value.GetType().Name}'. Caller: {caller}");
            }

            // With no placeholder dictionary, the raw string is tokenized as is.
            var textId = TextIdTokenizer.Parse(stringValue, null);
            // A string that the tokenizer cannot turn into a text ID is tolerated only for
            // optional keys, which then get null.
            if (textId is null && isMandatory)
            {
                throw new MandatoryValueException($"Text-ID for '{key}' (value: {stringValue}) was null. Caller: {caller}");
            }

            return textId;
        }

        /// <summary>
        /// Extracts a <see cref="TextId"/> having format "I/namespace/value" using <see cref="TextIdTokenizer.Parse(string,IReadOnlyDictionary{string,string})"/>.
        /// </summary>
        /// <param name="dict">The source dictionary.</param>
        /// <param name="key">The key to extract the string for.</param>
        /// <param name="isMandatory">Whether the value must be present or can be <b><c>null</c></b></param>
        /// <param name="placeholderValues">A dictionary containing placeholder values (e.g. '$LIST_INDEX$').</param>
        /// <param name="caller">The name of the caller (optional, but usually set via <see cref="CallerMemberNameAttribute"/> for diagnostic purposes).</param>
        /// <returns>The <see cref="TextId"/> instance or <b><c>null</c></b> if the underlying value was <b><c>null</c></b> and <paramref name="isMandatory"/> was <b><c>false</c></b>.</returns>
        protected static ITextId GrabTextId(IDictionary<string, object> dict, string key, bool isMandatory, IReadOnlyDictionary<string, string> placeholderValues, [CallerMemberName] string caller = null)
        {
            if (placeholderValues is null)
            {
                // Forward call to cheaper overload...
                return GrabTextId(dict, key, isMandatory, caller);
            }

            var value = GrabValue(dict, key, isMandatory, caller);
            if (value == null)
            {
                return null;
            }

            if (value is not string stringValue)
            {
                throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'string', Actual: '{value.GetType().Name}'. Caller: {caller}");
            }

            // Identical to the shorter overload except that placeholder values are passed to the
            // tokenizer so it can substitute them while parsing.
            var textId = TextIdTokenizer.Parse(stringValue, placeholderValues);
            if (textId is null && isMandatory)
            {
                throw new MandatoryValueException($"Text-ID for '{key}' (value: {stringValue}) was null. Caller: {caller}");
            }

            return textId;
        }

        /// <summary>
        /// Accepts int directly, long only within the int32 range, and strings parsed with
        /// int.TryParse. Floating-point values are rejected rather than rounded.
        /// </summary>
        protected static int? GrabIntValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value == null)
            {
                return null;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            // Example: 3000000000 exceeds int.MaxValue (2147483647) and throws, while 42L is
            // returned as 42.
            if (value is long longValue)
            {
                if (longValue > int.MaxValue || longValue < int.MinValue)
                {
                    throw new TemplateParserException($"Tried to grab int64 value for '{key}' as int32. Value was out of bounds (value: '{longValue}'). Caller: {caller}");
                }

                return Convert.ToInt32(longValue);
            }

            // int.TryParse uses the current culture here, and any unparsable text such as "12a"
            // throws instead of returning null.
            if (value is string asString)
            {
                if (int.TryParse(asString, out var parsedValue))
                {
                    return parsedValue;
                }

                throw new TemplateParserException($"Value for '{key}' could not be parsed to int32 (value: '{asString}'). Caller: {caller}");
            }

            throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'int32/int64/string', Actual: '{value.GetType().Name}'. Caller: {caller}");
        }

        /// <summary>
        /// Integer types pass through unchanged, floating-point values are rounded to the nearest
        /// integer, and strings are parsed with long.TryParse.
        /// </summary>
        protected static long? GrabLongValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value is null)
            {
                return null;
            }

            switch (value)
            {
                case long valueLong:
                    return valueLong;
                case int valueInt:
                    return valueInt;
                // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
                // Convert.ToInt64 throws OverflowException for NaN or values beyond the int64
                // range.
                case float valueFloat:
                    return Convert.ToInt64(Math.Round(valueFloat));
                case double valueDouble:
                    return Convert.ToInt64(Math.Round(valueDouble));
            }

            if (value is string asString)
            {
                if (long.TryParse(asString, out var parsedValue))
                {
                    return parsedValue;
                }

                throw new TemplateParserException($"Value for '{key}' could not be parsed to int64 (value: '{asString}'). Caller: {caller}");
            }

            throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'int64/int32/float/double/string', Actual: '{value.GetType().Name}'. Caller: {caller}");
        }

        /// <summary>
        /// Negative signed or floating values are rejected with a TemplateParserException;
        /// non-negative ones are widened or rounded into uint64.
        /// </summary>
        protected static ulong? GrabUnsignedLongValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value is null)
            {
                return null;
            }

            switch (value)
            {
                case ulong valueUlong:
                    return valueUlong;
                case uint valueUint:
                    return valueUint;
                // The guarded cases come before their unguarded twins, so a negative value hits
                // the throwing case first. For example, -1L throws and 5L returns 5.
                case long valueLong when valueLong < 0:
                    throw new TemplateParserException($"Value for '{key}' could not be parsed to uint64 (int64 value: '{valueLong}'). Caller: {caller}");
                case long valueLong:
                    return Convert.ToUInt64(valueLong);
                case int valueInt when valueInt < 0:
                    throw new TemplateParserException($"Value for '{key}' could not be parsed to uint64 (int32 value: '{valueInt}'). Caller: {caller}");
                case int valueInt:
                    return Convert.ToUInt64(valueInt);
                // The range check runs before rounding, so 3.6f becomes 4 while -0.1f throws even
                // though it would round to zero.
                case float valueFloat when valueFloat < 0f || valueFloat > ulong.MaxValue:
                    throw new TemplateParserException($"Value for '{key}' could not be parsed to uint64 (float value: '{valueFloat}'). Caller: {caller}");
                case float valueFloat:
                    return Convert.ToUInt64(Math.Round(valueFloat));
                case double valueDouble when valueDouble < 0d || valueDouble > ulong.MaxValue:
                    throw new TemplateParserException($"Value for '{key}' could not be parsed to uint64 (float value: '{valueDouble}'). Caller: {caller}");
                case double valueDouble:
                    return Convert.ToUInt64(Math.Round(valueDouble));
            }

            if (value is string asString)
            {
                if (ulong.TryParse(asString, out var parsedValue))
                {
                    return parsedValue;
                }

                throw new TemplateParserException($"Value for '{key}' could not be parsed to int64 (string value: '{asString}'). Caller: {caller}");
            }

            throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'uint64/uint32/int64/int32/string', Actual: '{value.GetType().Name}'. Caller: {caller}");
        }

        /// <summary>
        /// Widens every numeric type it accepts to double. Strings are parsed with the invariant
        /// culture, so "1.5" succeeds while "1,5" fails, because thousands separators are not
        /// allowed by NumberStyles.Float.
        /// </summary>
        protected double? GrabDoubleValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value == null)
            {
                return null;
            }

            if (value is double doubleValue)
            {
                return doubleValue;
            }

            if (value is float floatValue)
            {
                return floatValue;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            if (value is long longValue)
            {
                return longValue;
            }

            if (value is string asString)
            {
                // Using the invariant culture keeps the decimal point fixed regardless of the
                // machine's regional settings.
                if (double.TryParse(asString, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedValue))
                {
                    return parsedValue;
                }

                throw new TemplateParserException($"Value for '{key}' could not be parsed to double (value: '{asString}'). Caller: {caller}");
            }

            throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'double/float/int32/int64/string', Actual: '{value.GetType().Name}'. Caller: {caller}");
        }

        /// <summary>
        /// Accepts real booleans, the integers 0 and 1, and strings that ConvertTo.Boolean
        /// understands. For example, 2 throws instead of being treated as true.
        /// </summary>
        protected static bool? GrabBoolValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value == null)
            {
                return null;
            }

            if (value is bool boolValue)
            {
                return boolValue;
            }

            // Only exactly 0 and 1 are valid, which keeps a stray numeric value from silently
            // becoming true.
            if (value is int intValue)
            {
                if (intValue != 0 && intValue != 1)
                {
                    throw new TemplateParserException($"Value for '{key}' could not be parsed to bool (value: '{intValue}'). Caller: {caller}");
                }

                return intValue == 1;
            }

            if (value is long longValue)
            {
                if (longValue != 0 && longValue != 1)
                {
                    throw new TemplateParserException($"Value for '{key}' could not be parsed to bool (value: '{longValue}'). Caller: {caller}");
                }

                return longValue == 1;
            }

            if (value is string asString)
            {
                // A null result from the converter means the text was not recognized, and it is
                // turned into an exception rather than returned.
                var result = ConvertTo.Boolean(asString);
                if (!result.HasValue)
                {
                    throw new TemplateParserException($"Value for '{key}' could not be parsed to bool (value: '{asString}'). Caller: {caller}");
                }

                return result;
            }

            throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'bool/int32/int64/string', Actual: '{value.GetType().Name}'. Caller: {caller}");
        }

        /// <summary>
        /// Returns an existing int[] as is, or converts a JSON array element by element. Any
        /// conversion failure, such as a non-numeric element, is wrapped with the key and caller
        /// name.
        /// </summary>
        protected static int[] GrabIntArrayValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value == null)
            {
                return null;
            }

            if (value is int[] intArrayValue)
            {
                return intArrayValue;
            }

            // Raw JSON arrays can arrive when the dictionary was filled from JSON without typed
            // deserialization.
            if (value is JArray jsonArrayValue)
            {
                try
                {
                    return jsonArrayValue.ToObject<int[]>();
                }
                catch (Exception ex)
                {
                    throw new TemplateParserException("JArray for '" + key + "' could not be converted to int[]. Caller: " + caller, ex);
                }
            }

            throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'int[], JArray', Actual: '{value.GetType().Name}'. Caller: {caller}");
        }

        /// <summary>
        /// DateTime values are returned unchanged, offset values are normalized to UTC, and strings
        /// are parsed with the current culture.
        /// </summary>
        protected static DateTime? GrabDateTimeValue(IDictionary<string, object> dict, string key, bool isMandatory = false, [CallerMemberName] string caller = null)
        {
            var value = GrabValue(dict, key, isMandatory, caller);
            if (value == null)
            {
                return null;
            }

            if (value is DateTime asDateTime)
            {
                return asDateTime;
            }

            // Example: 10:00 at +02:00 becomes 08:00 with Kind set to Utc.
            if (value is DateTimeOffset asDateTimeOffset)
            {
                return asDateTimeOffset.UtcDateTime;
            }

            if (value is string asString)
            {
                // DateTime.TryParse without a culture argument follows the current culture, so the
                // accepted text formats depend on the machine's settings.
                if (!DateTime.TryParse(asString, out var parsedValue))
                {
                    throw new TemplateParserException($"Value for '{key}' could not be parsed to DateTime (value: '{asString}'). Caller: {caller}");
                }

                return parsedValue;
            }

            throw new TemplateParserException($"Value for '{key}' was of unexpected type. Expected: 'DateTime/DateTimeOffset/string', Actual: '{value.GetType().Name}'. Caller: {caller}");
        }

        /// <summary>
        /// Builds a simple menu for a developer (e.g. JUMP-TO-TEMPLATE).
        /// </summary>
        /// <param name="component">The <see cref="Component"/>.</param>
        /// <param name="valueDescriptors">The value descriptors of all editable values (excluding value descriptors of components, group components and multi-page components).</param>
        protected static void BuildComponentDeveloperMenu(Component component, IReadOnlyCollection<IValueDescriptor> valueDescriptors)
        {
            // Silently does nothing when there is no component, no value tree, or no descriptors
            // to expose, so the component is left unchanged.
            if (component?.Values == null || valueDescriptors == null || valueDescriptors.Count == 0)
            {
                return;
            }

            // The menu node's ID is derived from the component ID; for a component "pump" it
            // becomes "pump-gen-dev-menu". Its category and permissions keep it to the development
            // audience.
            var valueDescriptor = new StringValueDescriptor(component.Id + "-gen-dev-menu")
            {
                ValueCategory = ValueCategory.Development,
                ReadPermission = Permission.Trainee | Permission.Admin | Permission.Support,
                WritePermission = Permission.Customer, // User always has Admin (test-coverage: all: Communication.REST.Tests.Static.ParserTests.BuildComponentDeveloperMenu)
                CaptionTextId = new ConstantTextId("Developer Menu", true, true),
            };

            // The menu is attached as a new child of the component's value tree, after any
            // existing children.
            var treeNode = new TreeNode<IValueDescriptor>(valueDescriptor);
            component.Values.AddChild(treeNode);

            // Add editable instances of all editable values...
            foreach (var dev in valueDescriptors)
            {
                // Each descriptor's ShallowCopy is cast to the writable interface so its caption
                // can be replaced; the cast throws if a copy does not implement that interface.
                // The copy gets the fully qualified caption so entries from different parts of the
                // tree can be told apart in the flat menu.
                var newInstance = (IValueDescriptorWritable) dev.ShallowCopy();
                newInstance.CaptionTextId = dev.FullQualifiedCaptionTextId;
                treeNode.AddChild(newInstance);
            }
        }

        #endregion

        #region Error log message

        /// <summary>
        /// Gets a debug log message for schema validation errors.
        /// </summary>
        /// <param name="validationErrors">The validation errors to process.</param>
        /// <param name="schema">The used JSON schema (a.k.a. UI template)</param>
        /// <param name="jsonData">The validated JSON data (a.k.a. UI structure).</param>
        private static string GetValidationErrorLogMessage(ICollection<ValidationError> validationErrors, JsonSchema schema, in string jsonData = null)
        {
            // The main buffer holds the numbered error summary. The excerpt buffer is kept
            // separate so every code excerpt appears after the whole list.
            var buffer = new System.Text.StringBuilder();

            buffer.Append("JSON validation failed. Schema ID: ");
            buffer.AppendLine(schema?.Id ?? "--");

            buffer.Append(validationErrors.Count);
            buffer.AppendLine(" validation errors:");
            buffer.AppendLine();

            // The recursive writer fills both buffers in step; the excerpts are appended to the
            // summary only at the end.
            var jsonDetailsBuffer = new System.Text.StringBuilder();
            var prefix = 1;
            foreach (var error in validationErrors)
            {
                // The prefix numbers the top-level errors "1. ", "2. " and so on. Nested errors
                // get no number and fall back to "- ".
                GetValidationErrorLogMessageRecursive(error, in jsonData, buffer, jsonDetailsBuffer, 0, prefix + ". ");
                prefix++;
            }

            // The blank line separates the error list from the excerpt section that follows.
            buffer.AppendLine();
            buffer.AppendLine(jsonDetailsBuffer.ToString());

            return buffer.ToString();
        }

        /// <summary>
        /// Recursively prints all validation errors for child schemas.
        /// </summary>
        /// <param name="validationError">The validation error to process.</param>
        /// <param name="jsonData">The JSON data.</param>
        /// <param name="buffer">The logging output buffer.</param>
        /// <param name="jsonDetailsBuffer">The output buffer for JSON excerpts.</param>
        /// <param name="depth">The nesting depth (starting with 0).</param>
        /// <param name="prefix">An optional prefix (usually used as an index counter output for depth being 0).</param>
        private static void GetValidationErrorLogMessageRecursive(ValidationError validationError, in string jsonData, System.Text.StringBuilder buffer, System.Text.StringBuilder jsonDetailsBuffer, int depth, string prefix = null)
        {
            // Each nesting level indents by two spaces, so a depth-2 error starts after four
            // spaces.
            var indent = new string(' ', depth * 2);
            buffer.Append(indent);
            buffer.Append(prefix ?? "- ");
            // The error kind is left-aligned and padded to 32 characters, so the paths line up in
            // a column.
            buffer.AppendFormat(CultureInfo.InvariantCulture, "{0,-32}", validationError.Kind);
            buffer.Append(": ");
            buffer.Append(validationError.Path);
            if (validationError.HasLineInfo)
            {
                buffer.Append(" (line ");
                buffer.Append(validationError.LineNumber);
                buffer.Append(", pos ");

                // Reference line position always points at beginning of validation error,
                // monaco editor counts 1 char more for each line...
                buffer.Append(validationError.LinePosition);
                buffer.AppendLine(")");

                // Add excerpt header to details output only for top-level errors...
                if (depth == 0)
                {
                    jsonDetailsBuffer.AppendLine("------------------------------------------------");
                    // The header reuses the top-level number, so "Excerpt for error 2. " matches
                    // the second entry in the list.
                    jsonDetailsBuffer.Append("Excerpt for error ").AppendLine(prefix);
                }

                // ReSharper disable once AssignNullToNotNullAttribute
                if (validationError is not ChildSchemaValidationError)
                {
                    // Child schema errors get no excerpt of their own, because their nested errors
                    // are walked below and each nested error with line info adds its own excerpt.
                    // The window is two lines before and two lines after the reported line.
                    var jsonSubset = GetJsonDataSubset(in jsonData, validationError.LineNumber, 2, 2);
                    if (!string.IsNullOrEmpty(jsonSubset))
                    {
                        jsonDetailsBuffer.AppendLine();
                        jsonDetailsBuffer.AppendLine("    ...");
                        jsonDetailsBuffer.Append(jsonSubset);
                        jsonDetailsBuffer.AppendLine("    ...");
                    }
                }
            }
            else
            {
                buffer.AppendLine();
            }

            // Errors from sub-schemas (for example, under oneOf or anyOf) are nested one level
            // deeper. The schema key of each group is ignored; only its errors are printed.
            if (validationError is ChildSchemaValidationError childSchemaValidationError)
            {
                foreach (var (_, errors) in childSchemaValidationError.Errors)
                {
                    foreach (var subError in errors)
                    {
                        GetValidationErrorLogMessageRecursive(subError, in jsonData, buffer, jsonDetailsBuffer, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a subset of the JSON data in a WinDBG-like format.
        /// </summary>
        /// <param name="jsonData">The JSON data.</param>
        /// <param name="errorLineNumber">The error line number.</param>
        /// <param name="prependExtraLines">The amount of extra lines to prepend.</param>
        /// <param name="appendExtraLines">The amount of extra lines to append.</param>
        private static string GetJsonDataSubset(in string jsonData, int errorLineNumber, int prependExtraLines, int appendExtraLines)
        {
            // Without JSON text there is nothing to excerpt. The caller treats a null or empty
            // result as "no excerpt".
            if (string.IsNullOrEmpty(jsonData))
            {
                return null;
            }

            var jsonReader = new StringReader(jsonData);
            var prependLine = errorLineNumber - prependExtraLines;
            var appendLine = errorLineNumber + appendExtraLines;

            var lineNumber = 0;
            var buffer = new System.Text.StringBuilder();
            var run = true;
            do
            {
                lineNumber++;
                var currentLine = jsonReader.ReadLine();

                // Line numbers are 1-based, matching the validator's line info; only lines inside
                // the window are written.
                if (lineNumber >= prependLine && lineNumber <= appendLine)
                {
                    // The error line is marked with an arrow, and the other lines are indented to
                    // the same width.
                    buffer.Append(lineNumber == errorLineNumber ? "--> " : "    ");
                    buffer.Append(lineNumber);
                    buffer.Append(": ");
                    buffer.AppendLine(currentLine ?? string.Empty);
                }

                // Reading stops at the end of the text or once the last window line is written. If
                // the text ends inside the window, one empty numbered line is printed for the
                // position after the end.
                if (currentLine is null || lineNumber >= appendLine)
                {
                    run = false;
                }
            }
            while (run);

            // Returns an empty string when the window lies entirely past the end of the text, and
            // the caller then skips the excerpt.
            return buffer.ToString();
        }

        #endregion
    }
}
