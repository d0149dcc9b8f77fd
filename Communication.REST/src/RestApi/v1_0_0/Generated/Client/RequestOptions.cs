using System;
using System.Collections.Generic;

namespace Communication.REST.RestApi.v1_0_0.Generated.Client
{
    /// <summary>
    /// Path-independent parts of one request: headers, query parameters and the body object.
    /// </summary>
    internal class RequestOptions
    {
        public Multimap<string, string> HeaderParameters { get; } = new();

        public Multimap<string, string> QueryParameters { get; } = new();

        /// <summary>The body, sent as JSON when not null.</summary>
        public object Data { get; set; }

        public string Operation { get; set; }

        public int OperationIndex { get; set; }
    }

    /// <summary>
    /// A dictionary holding several values per key.
    /// </summary>
    internal class Multimap<TKey, TValue> : Dictionary<TKey, IList<TValue>>
    {
        public void Add(TKey key, TValue value)
        {
            if (!TryGetValue(key, out IList<TValue> values))
            {
                values = new List<TValue>();
                Add(key, values);
            }

            values.Add(value);
        }

        public void Add(Multimap<TKey, TValue> other)
        {
            foreach (KeyValuePair<TKey, IList<TValue>> pair in other)
            {
                foreach (TValue value in pair.Value)
                {
                    Add(pair.Key, value);
                }
            }
        }
    }

    /// <summary>
    /// Header and parameter helpers of the generated Api classes.
    /// </summary>
    internal static class ClientUtils
    {
        /// <summary>The JSON type if offered, else the first one, else null.</summary>
        public static string SelectHeaderContentType(string[] contentTypes)
        {
            if (contentTypes.Length == 0)
            {
                return null;
            }

            return Array.Find(contentTypes, type => type.Contains("json", StringComparison.OrdinalIgnoreCase)) ?? contentTypes[0];
        }

        /// <summary>All offered types, the JSON type alone if offered, null if none.</summary>
        public static string SelectHeaderAccept(string[] accepts)
        {
            if (accepts.Length == 0)
            {
                return null;
            }

            return Array.Find(accepts, type => type.Contains("json", StringComparison.OrdinalIgnoreCase)) ?? string.Join(",", accepts);
        }

        public static string ParameterToString(object value)
        {
            return value switch
            {
                null => string.Empty,
                IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
        }

        /// <summary>One query parameter (collection formats are not used by this API).</summary>
        public static Multimap<string, string> ParameterToMultiMap(string collectionFormat, string name, object value)
        {
            var parameters = new Multimap<string, string>();
            parameters.Add(name, ParameterToString(value));
            return parameters;
        }
    }

    /// <summary>
    /// What every generated Api class exposes of its setup.
    /// </summary>
    internal interface IApiAccessor
    {
        IReadableConfiguration Configuration { get; set; }

        string GetBasePath();

        ExceptionFactory ExceptionFactory { get; set; }
    }
}
