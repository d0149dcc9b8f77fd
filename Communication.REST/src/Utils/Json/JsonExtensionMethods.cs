using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using log4net;
using Logging;

namespace Communication.REST.Utils.Json
{
    using Formatting = Newtonsoft.Json.Formatting;

    /// <summary>
    /// Utility class for Json.
    /// </summary>
    internal static class JsonExtensionMethods
    {
        #region Methods

        /// <summary>
        /// Serializes the given object as a matrix-like formatted Json-string.
        /// </summary>
        /// <param name="o">The object to be serialized.</param>
        /// <returns>The formatted json string.</returns>
        public static string ToIndentedJson(this object o)
        {
            return JsonConvert.SerializeObject(o, Formatting.Indented);
        }

        /// <summary>
        /// Gets the Json string formatted to an easily readable format.
        /// </summary>
        /// <param name="json">The Json string.</param>
        /// <returns><paramref name="json"/> formatted to an more easily readable format.</returns>
        public static string BeautifyJsonString(this string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return json;
            }

            // Any valid JSON, object, array or primitive, is parsed and re-serialized; invalid
            // JSON throws instead of returning the input unchanged.
            dynamic parsedJson = JsonConvert.DeserializeObject(json);
            return JsonConvert.SerializeObject(parsedJson, Formatting.Indented);
        }

        #endregion
    }

    /// <summary>
    /// A <see cref="StringEnumConverter"/> implementation with an additional enum default value if deserialization fails.
    /// </summary>
    internal sealed class SafeStringEnumConverter : StringEnumConverter
    {
        #region Properties

        /// <summary>
        /// The default value to assign in the case of deserialization errors.
        /// </summary>
        public object DefaultValue { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new <see cref="SafeStringEnumConverter"/>.
        /// </summary>
        /// <param name="defaultValue">The default value to assign in the case of deserialization errors.</param>
        public SafeStringEnumConverter(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        #endregion

        #region Methods

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                // Any failure, including an unknown enum name or wrong token type, yields
                // DefaultValue instead of failing the whole payload.
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch (Exception e)
            {
                ILog logger = Logger.Default();
                logger.Fatal($"[{nameof(SafeStringEnumConverter)}.{nameof(ReadJson)}] Failed to parse enum of type '{objectType}'.", e);
                // DefaultValue is returned as given, so it must be a value of objectType or null
                // on a nullable target, or assignment fails later.
                return DefaultValue;
            }
        }

        #endregion
    }
}
