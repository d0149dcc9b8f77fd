/*
 * Checks that plain, placeholder, constant and composite text ids resolve against a small language
 * dictionary, with and without a fallback for missing keys. It also round-trips a composite id and
 * a TextId-keyed dictionary through JSON, the latter with TextIdDictionaryJsonConverter.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Communication.Common.Data.Text;
using Communication.Common.Data.Text.Serialization;
using Xunit;

namespace Communication.Common.Tests
{
    /// <summary>
    /// Text ids resolved against a controller language file, and their JSON forms.
    /// </summary>
    public class TextTests
    {
        /// <summary>
        /// The string keys become TextId through its conversion from string.
        /// </summary>
        private static readonly IReadOnlyDictionary<TextId, string> Texts = new Dictionary<TextId, string>
        {
            { "text-temp", "Temperature" },
            { "text-limit", "Limit {max} reached" },
        };

        [Fact]
        public void TextIdsResolveAgainstTheLanguageFile()
        {
            var composite = new CompositeTextId(new TextId("text-temp"), new ConstantTextId(":", false), new TextId("text-missing"));

            Assert.Equal("Limit 90 reached", new PlaceholderTextId("text-limit", new Dictionary<string, string> { { "{max}", "90" } }).ResolveText(Texts, null));
            // Without a fallback, a missing key comes out as the key itself.
            Assert.Equal("Temperature: text-missing", composite.ResolveText(Texts));
            // The fallback receives the missing id, and its result is used as the text.
            Assert.Equal("?text-missing", new TextId("text-missing").ResolveText(Texts, id => "?" + id.Key));
            Assert.True(((ITextId)null).IsNullOrEmpty());
        }

        [Fact]
        public void TextIdsAndLanguageFilesReadBackFromJson()
        {
            ITextId id = new CompositeTextId(new TextId("a"), new ConstantTextId("-", false, true), new PlaceholderTextId("b", null));
            var file = new ConcurrentDictionary<TextId, string>(Texts);
            var options = new JsonSerializerOptions { Converters = { new TextIdDictionaryJsonConverter() } };

            var readId = JsonSerializer.Deserialize<ITextId>(JsonSerializer.Serialize(id));
            var readFile = JsonSerializer.Deserialize<ConcurrentDictionary<TextId, string>>(JsonSerializer.Serialize(file, options), options);

            Assert.Equal(id, readId);
            // The last token must come back as a PlaceholderTextId, so the concrete token type
            // survives the JSON round trip.
            Assert.IsType<PlaceholderTextId>(((CompositeTextId)readId).Tokens.Last());
            // Both sides are sorted by key because the order of dictionary enumeration is not
            // fixed.
            Assert.Equal(Texts.OrderBy(x => x.Key.Key), readFile.OrderBy(x => x.Key.Key));
        }
    }
}
