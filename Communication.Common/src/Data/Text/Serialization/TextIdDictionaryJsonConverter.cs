/*
 * Turns dictionaries from text ids to strings into one flat JSON object and back. CanConvert
 * admits exactly four types, and CreateConverter builds a DictionaryConverter closed over the
 * requested type. That converter reads every property into a Dictionary and writes each pair as
 * one property named by the id's key.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Text.Serialization;

/// <summary>
/// Writes language files (dictionaries from <see cref="TextId"/> to text) as a plain JSON object
/// {"key": "text", ...} and reads them back. Handles Dictionary, ConcurrentDictionary and the
/// dictionary interfaces they implement.
/// </summary>
public sealed class TextIdDictionaryJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert == typeof(Dictionary<TextId, string>)
               || typeToConvert == typeof(ConcurrentDictionary<TextId, string>)
               || typeToConvert == typeof(IDictionary<TextId, string>)
               || typeToConvert == typeof(IReadOnlyDictionary<TextId, string>);
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // MakeGenericType closes the converter over the requested type, so Read and Write see it
        // as T.
        return (JsonConverter)Activator.CreateInstance(typeof(DictionaryConverter<>).MakeGenericType(typeToConvert));
    }

    private sealed class DictionaryConverter<T> : JsonConverter<T> where T : IEnumerable<KeyValuePair<TextId, string>>
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return default;
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException($"Expected an object for {typeToConvert}.");
            }

            var texts = new Dictionary<TextId, string>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string key = reader.GetString();
                reader.Read();
                // Each property name becomes a TextId. A repeated key overwrites the earlier text,
                // and a JSON null value is stored as null.
                texts[new TextId(key)] = reader.TokenType == JsonTokenType.Null ? null : reader.GetString();
            }

            // Only a requested ConcurrentDictionary needs a copy. A Dictionary also serves as
            // IDictionary or IReadOnlyDictionary, so the cast to T holds for all four allowed
            // types.
            object result = typeToConvert == typeof(ConcurrentDictionary<TextId, string>)
                ? new ConcurrentDictionary<TextId, string>(texts)
                : texts;
            return (T)result;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (KeyValuePair<TextId, string> pair in value)
            {
                writer.WriteString(pair.Key.Key, pair.Value);
            }

            writer.WriteEndObject();
        }
    }
}
