/*
 * Base for JSON deserializers of model API messages: subclasses implement DeserializeMessage and
 * read fields from a parsed JObject through the protected Grab helpers. Each helper first calls
 * GrabJToken, which decides mandatory versus optional lookup, and then checks the token type and
 * converts it. The usual result is a typed value, or null or a default for a missing optional key,
 * and TemplateParserException for a wrong type. A data converter must be handed in with
 * SetDtoConverter before subclasses call EnsureModelApiDtoConverter.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.State;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Protocol.Shared.Json;

internal abstract class AbstractJsonMessageDeserializer : IMessageDeserializer
{
    protected readonly JsonSerializerSettings JsonSerializerSettings;
    protected readonly ILog Logger;

    private IModelApiDtoConverter? _modelDtoConverter;

    public abstract IModelApiMessage DeserializeMessage(string message);

    /// <summary>
    /// A null context is allowed; the logger then falls back to the default logger.
    /// </summary>
    protected AbstractJsonMessageDeserializer(Context? context)
    {
        JsonSerializerSettings = new JsonSerializerSettings();
        Logger = context?.Logger ?? Logging.Logger.Default();
    }

    public void SetDtoConverter(IModelApiDtoConverter dtoConverter)
    {
        _modelDtoConverter = dtoConverter;
    }
        
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected IModelApiDtoConverter EnsureModelApiDtoConverter()
    {
        // The field is read once into a local, so the null check and the return use the same
        // instance.
        var modelDtoConverter = _modelDtoConverter;
        if (modelDtoConverter == null)
        {
            throw new InvalidOperationException("Cannot proceed without a model API data parser instance!");
        }
        return modelDtoConverter;
    }

    /// <summary>
    /// The caller argument is filled in by the compiler with the calling member's name and only
    /// appears in exception messages.
    /// </summary>
    protected JToken GrabJToken(
        JObject jObject,
        string key,
        bool isMandatory,
        [CallerMemberName] string? caller = null)
    {
        // The non-short-circuit & runs TryGetValue every time. A missing key throws only when
        // isMandatory is true; otherwise jToken is left null.
        if (!jObject.TryGetValue(key, out JToken? jToken)
            & isMandatory)
        {
            throw new MandatoryValueException($"Key '{key}' not found. Caller: {caller}");
        }

        if (jToken == null & isMandatory)
        {
            throw new MandatoryValueException($"Value for '{key}' was null. Caller: {caller}");
        }

        // The result is null only for a missing optional key. Every Grab helper below passes that
        // null on unchanged.
        return jToken!;
    }

    protected JObject? GrabJObject(
        JObject jObject,
        string key,
        bool isMandatory,
        [CallerMemberName] string? caller = null)
    {
        JToken? jToken = GrabJToken(jObject, key, isMandatory, caller);
        // An explicit JSON null is a token of type Null rather than a null reference, so it fails
        // the type check below instead of returning null.
        if (jToken == null)
        {
            return null;
        }

        if (jToken is JObject result)
        {
            return result;
        }

        throw new TemplateParserException(
            $"Value for '{key}' was of unexpected type. Expected: '{nameof(JObject)}', Actual: '{jToken.GetType().Name}'. Caller: {caller}");
    }
        
    /// <summary>
    /// Tries to ensure, that a JToken is a JObject, and parses it accordingly. 
    /// </summary>
    /// <param name="jToken">the JToken to parse; can be null.</param>
    /// <param name="caller">the caller method; can be ignored (prefilled by the compiler).</param>
    /// <exception cref="TemplateParserException">is thrown when the JToken is no JObject.</exception>
    protected JObject EnsureJObject(JToken? jToken, [CallerMemberName] string? caller = null)
    {
        // A null token does not return null here: it falls through and throws, and the reported
        // actual type is then empty.
        if (jToken is JObject result) 
        {
            return result;
        }   

        throw new TemplateParserException(
            $"JToken was of unexpected type. Expected: '{nameof(JObject)}', Actual: '{jToken?.GetType().Name}'. Caller: {caller}");
    }

    protected JArray? GrabJArray(
        JObject jObject,
        string key,
        bool isMandatory,
        [CallerMemberName] string? caller = null)
    {
        JToken? jToken = GrabJToken(jObject, key, isMandatory, caller);
        if (jToken == null)
        {
            return null;
        }

        if (jToken is JArray result)
        {
            return result;
        }

        throw new TemplateParserException(
            $"Value for '{key}' was of unexpected type. Expected: '{nameof(JArray)}', Actual: '{jToken.GetType().Name}'. Caller: {caller}");
    }

    protected string? GrabStringValue(
        JObject jObject,
        string key,
        bool isMandatory,
        [CallerMemberName] string? caller = null)
    {
        // Only JTokenType.String is accepted. A JSON number such as 5 throws instead of being
        // turned into "5".
        JToken? jToken = GrabJToken(jObject, key, isMandatory, caller);
        if (jToken == null)
        {
            return null;
        }

        JTokenType type = jToken.Type;
        if (type != JTokenType.String)
        {
            throw new TemplateParserException(
                $"Value for '{key}' was of unexpected type. Expected: '{JTokenType.String}', Actual: '{type}'. Caller: {caller}");
        }

        return jToken.Value<string>();
    }
        
    protected ITextId? GrabTextId(
        JObject jObject,
        string key,
        bool isMandatory,
        [CallerMemberName] string? caller = null)
    {
        var message = GrabStringValue(jObject, key, isMandatory, caller);
        if (message == null)
        {
            return null;
        }

        // If TextIdTokenizer.Parse yields null, the method throws only for a mandatory key; an
        // optional key returns the null.
        var textId = TextIdTokenizer.Parse(message);

        if (textId == null & isMandatory)
        {
            throw new MandatoryValueException($"Text-ID for '{key}' (value: {message}) was null. Caller: {caller}");
        }

        return textId;
    }

    protected int? GrabIntValue(
        JObject jObject,
        string key,
        bool isMandatory,
        [CallerMemberName] string? caller = null)
    {
        var jToken = GrabJToken(jObject, key, isMandatory, caller);
        if (jToken == null)
        {
            return null;
        }

        // Both JSON integers and numeric strings are accepted. For example "42" becomes 42, while
        // "4.2" or "abc" throws TemplateParserException.
        var type = jToken.Type;
        switch (type)
        {
            case JTokenType.Integer:
                return jToken.Value<int>();

            case JTokenType.String:
                var strVal = jToken.Value<string>();
                // int.TryParse without a culture argument uses the current culture and integer
                // number styles.
                if (int.TryParse(strVal, out var ret))
                {
                    return ret;
                }
                throw new TemplateParserException(
                    $"Value for '{key}' could not be parsed to int32 (value: '{strVal}'). Caller: {caller}");

            default:
                throw new TemplateParserException(
                    $"Value for '{key}' was of unexpected type. Expected: '{JTokenType.Integer}/{JTokenType.String}', " +
                    $"Actual: '{jToken}'. Caller: {caller}");
        }
    }

    protected long? GrabLongValue(
        JObject jObject,
        string key,
        bool isMandatory,
        [CallerMemberName] string? caller = null)
    {
        var jToken = GrabJToken(jObject, key, isMandatory, caller);
        if (jToken == null)
        {
            return null;
        }

        var type = jToken.Type;
        switch (type)
        {
            case JTokenType.Integer:
                return jToken.Value<long>();

            case JTokenType.String:
                var strVal = jToken.Value<string>();
                // Same rules as GrabIntValue, but the int64 range is used, so string values beyond
                // int32 such as "3000000000" parse here.
                if (long.TryParse(strVal, out var ret))
                {
                    return ret;
                }
                throw new TemplateParserException(
                    $"Value for '{key}' could not be parsed to int64 (value: '{strVal}'). Caller: {caller}");

            default:
                throw new TemplateParserException(
                    $"Value for '{key}' was of unexpected type. Expected: '{JTokenType.Integer}/{JTokenType.String}', " +
                    $"Actual: '{jToken}'. Caller: {caller}");
        }
    }

    /// <summary>
    /// A missing optional key returns defaultValue rather than null, because the result is the
    /// non-nullable T.
    /// </summary>
    protected T GrabEnumValue<T>(
        JObject jObject,
        string key,
        bool isMandatory,
        T defaultValue,
        [CallerMemberName] string? caller = null)
        where T : struct, IConvertible
    {
        var jToken = GrabJToken(jObject, key, isMandatory, caller);
        if (jToken == null)
        {
            return defaultValue;
        }

        var type = jToken.Type;
        switch (type)
        {
            case JTokenType.Integer:
                var intVal = jToken.Value<int>();
                // Enum.TryParse accepts any numeric string, so an integer such as 99 that no
                // member of T defines is still returned, cast to T, rather than failing.
                if (Enum.TryParse(typeof(T), intVal.ToString(CultureInfo.InvariantCulture), ignoreCase: true, out object? ret))
                {
                    return (T)ret!;
                }
                var errMsg1 = $"Value for '{key}' could not be parsed to {typeof(T).Name} (value: '{intVal}'). Caller: {caller}";
                // A failed conversion for an optional key is logged as a warning and replaced by
                // defaultValue. Only mandatory keys throw.
                if (!isMandatory)
                {
                    Logger.Warn($"[{nameof(AbstractJsonMessageDeserializer)}.{nameof(GrabEnumValue)}] {errMsg1}");
                    return defaultValue;
                }

                throw new TemplateParserException(errMsg1);

            case JTokenType.String:
                var strVal = jToken.Value<string>()!;
                // Strings match member names ignoring case. For example "active" matches a member
                // named Active, and numeric strings like "2" are also accepted.
                if (Enum.TryParse(typeof(T), strVal, ignoreCase: true, out object? ret2))
                {
                    return (T)ret2!;
                }
                var errMsg2 = $"Value for '{key}' could not be parsed to {typeof(T).Name} (value: '{strVal}'). Caller: {caller}";
                if (!isMandatory)
                {
                    Logger.Warn($"[{nameof(AbstractJsonMessageDeserializer)}.{nameof(GrabEnumValue)}] {errMsg2}");
                    return defaultValue;
                }

                throw new TemplateParserException(errMsg2);

            // Other token types, including an explicit JSON null, throw here even when the key is
            // optional, because this branch does not check isMandatory.
            default:
                throw new TemplateParserException(
                    $"Value for '{key}' was of unexpected type. Expected: '{JTokenType.Integer}/{JTokenType.String}', " +
                    $"Actual: '{jToken}'. Caller: {caller}");
        }
    }
}
