/*
 * Turns space-separated text-id strings into ITextId objects and normalizes text-id prefixes.
 * Parse splits the input, rejoins quoted multi-word constants, and then turns each token into a
 * constant, plain or placeholder id. With several tokens, a brace-wrapped token right after
 * another becomes that token's "{componentIndex}" placeholder value, and the result is a
 * composite. GetCorrectedTextId walks composites recursively and rewrites the prefix of each plain
 * or placeholder id.
 */
using System.Text;
using Communication.Common.Data.Text;

namespace Communication.REST.ModelApi.Data.Shared;

internal static class TextIdTokenizer
{
    // Space character is the TOKEN_SEPARATOR since the high-level generator needs to be able to parse the tokens.
    private const char TOKEN_SEPARATOR = ' ';
    
    private const char CONST_TEXT_TOKEN_QUOTES = '\'';
    private const char EMBEDDED_PLACEHOLDER_VALUE_START = '{';
    private const char EMBEDDED_PLACEHOLDER_VALUE_END = '}';


    /// <summary>
    /// Null input gives null, blank input gives a constant of the same text, one token gives
    /// that token itself, and anything else gives a composite.
    /// </summary>
    public static ITextId Parse(string textId, IReadOnlyDictionary<string, string> placeholderValues = null)
    {
        if (textId == null)
            return null;

        if (string.IsNullOrWhiteSpace(textId))
            return new ConstantTextId(textId);

        ReadOnlySpan<string> tokenStrings = SplitInputString(textId);

        // A single token gets only the caller's placeholders, because brace tokens are bound to a
        // preceding token only in the multi-token loop.
        if (tokenStrings.Length == 1)
            return ParseTextIdToken(tokenStrings[0], placeholderValues);

        var tokens = new List<ITextId>(tokenStrings.Length);

        for (var i = 0; i < tokenStrings.Length; i++)
        {
            string currentTokenStr = tokenStrings[i];

            var currentPlaceholderValues = placeholderValues;

            // Looks ahead from the next token. Embedded values win over the caller's because
            // TryAdd keeps existing keys. Example: "a {2} b" gives a with {componentIndex}=2, then
            // b.
            if (TryExtractEmbeddedPlaceholderValues(tokenStrings, i + 1, out var embeddedPlaceholderValues))
            {
                var combinedPlaceholderValues = new Dictionary<string, string>(embeddedPlaceholderValues);
                if (placeholderValues != null)
                {
                    foreach ((string key, string value) in placeholderValues)
                        combinedPlaceholderValues.TryAdd(key, value);
                }

                currentPlaceholderValues = combinedPlaceholderValues;
            }

            ITextId token = ParseTextIdToken(currentTokenStr, currentPlaceholderValues);
            tokens.Add(token);

            // A failed extraction leaves the out value null. Otherwise the consumed brace token is
            // skipped, so the loop does not parse it as its own text id.
            if (embeddedPlaceholderValues != null)
                i += embeddedPlaceholderValues.Count;
        }

        return new CompositeTextId(tokens);
    }

    private static ReadOnlySpan<string> SplitInputString(string input)
    {
        // Use case sensitive split.
        // Use RemoveEmptyEntries to have seamless support for inputs with several consecutive spaces.
        string[] tokenStrings = input.Split(TOKEN_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);

        if (tokenStrings.Length <= 1)
            return tokenStrings;

        // Rejoined tokens are written back into the same array from the front. compactLength never
        // passes i, so unread entries are not overwritten. Example: a, 'hello, world', b becomes
        // a, 'hello world', b with length 3.
        int compactLength = 0;
        bool hasStringStarted = false;
        StringBuilder tmpBuilderForStringType = null;

        for (int i = 0; i < tokenStrings.Length; i++)
        {
            string currentToken = tokenStrings[i];

            if (hasStringStarted)
            {
                // Token Separator has to be added.
                tmpBuilderForStringType!.Append(TOKEN_SEPARATOR);
                tmpBuilderForStringType.Append(currentToken);

                if (currentToken.EndsWith(CONST_TEXT_TOKEN_QUOTES))
                {
                    // ConstText Token has finished recording.

                    hasStringStarted = false;
                    tokenStrings[compactLength++] = tmpBuilderForStringType.ToString();
                    tmpBuilderForStringType.Clear();
                }
            }
            else if (currentToken.StartsWith(CONST_TEXT_TOKEN_QUOTES) && !currentToken.EndsWith(CONST_TEXT_TOKEN_QUOTES))
            {
                // ConstText token has started.

                hasStringStarted = true;
                tmpBuilderForStringType ??= new StringBuilder();
                tmpBuilderForStringType.Append(currentToken);
            }
            else
            {
                tokenStrings[compactLength++] = currentToken;
            }
        }

        // Because empty entries were removed, runs of spaces inside a quoted constant come back as
        // a single space.
        return new ReadOnlySpan<string>(tokenStrings, 0, compactLength);
    }


    /// <summary>
    /// Consumes consecutive brace-wrapped tokens from startIndex and stops at the first other
    /// token. Each token stores its inner text under the same key, so {3} gives 3 and {} gives an
    /// empty string. Returns true only if at least one was found.
    /// </summary>
    private static bool TryExtractEmbeddedPlaceholderValues(in ReadOnlySpan<string> tokenStrings, int startIndex, out Dictionary<string, string> embeddedPlaceholderValues)
    {
        embeddedPlaceholderValues = null;

        for (int i = startIndex; i < tokenStrings.Length; i++)
        {
            string currentToken = tokenStrings[i];

            if (currentToken == null || !currentToken.StartsWith(EMBEDDED_PLACEHOLDER_VALUE_START) || !currentToken.EndsWith(EMBEDDED_PLACEHOLDER_VALUE_END))
                return embeddedPlaceholderValues != null;

            const string PLACEHOLDER_ID_COMPONENT_INDEX = "{componentIndex}";

            string valueToInsert = currentToken.Substring(startIndex: 1, length: currentToken.Length - 2);

            embeddedPlaceholderValues ??= new Dictionary<string, string>();
            embeddedPlaceholderValues[PLACEHOLDER_ID_COMPONENT_INDEX] = valueToInsert;
        }

        return embeddedPlaceholderValues != null;
    }


    /// <summary>
    ///     Could be used:
    ///     - for cases where the text IDs do not have the expected format ("text-", "help-", "info-")
    ///     - for cases where the text IDs have another prefix and should be unified to one standard format ("text-")
    /// </summary>
    public static ITextId GetCorrectedTextId(ITextId textId, string desiredPrefix = "text-")
    {
        // A null text id matches no case and comes back as null, as does any id that neither type
        // pattern matches.
        switch (textId)
        {
            case CompositeTextId compositeTextId:
                return new CompositeTextId(compositeTextId.Tokens.Select(x => GetCorrectedTextId(x, desiredPrefix)).ToArray());
            case TextId base_textId:
            {
                string textIdKey = base_textId.Key;
                // Ids that already carry the desired prefix, compared ordinally, are returned
                // unchanged.
                if (textIdKey.StartsWith(desiredPrefix, StringComparison.Ordinal))
                    return textId;

                const string PREFIX_VARIANT_1 = "text-";
                const string PREFIX_VARIANT_2 = "info-";
                const string PREFIX_VARIANT_3 = "help-";
                // At most one known prefix is stripped, tried in the order text-, info-, help-,
                // before the desired prefix is added. So help-foo becomes text-foo, foo becomes
                // text-foo, and with desiredPrefix info-, text-foo becomes info-foo.
                if (!RemovePrefix(ref textIdKey, PREFIX_VARIANT_1))
                {
                    if (!RemovePrefix(ref textIdKey, PREFIX_VARIANT_2))
                        RemovePrefix(ref textIdKey, PREFIX_VARIANT_3);
                }

                string newTextId = desiredPrefix + textIdKey;
                // Placeholder ids keep their placeholder values, and other matches are rebuilt as
                // a plain TextId.
                return textId is PlaceholderTextId placeholderTextId
                               ? new PlaceholderTextId(newTextId, placeholderTextId.PlaceholderValues)
                               : new TextId(newTextId);
            }
        }

        return textId;
    }

    /// <summary>
    ///     Removes the expected prefix from the wrongly named text IDs.
    /// </summary>
    private static bool RemovePrefix(ref string str, in string prefix)
    {
        if (string.IsNullOrEmpty(str))
            return false;

        if (string.IsNullOrEmpty(prefix))
            return false;

        if (str.StartsWith(prefix, StringComparison.Ordinal))
        {
            int length = str.Length;
            int prefixLength = prefix.Length;
            // For example, info-x with prefix info- becomes x, and a key equal to the prefix
            // becomes empty.
            str = str.Substring(startIndex: prefixLength, length - prefixLength);
            return true;
        }

        return false;
    }


    private static ITextId ParseTextIdToken(string token, IReadOnlyDictionary<string, string> placeholderValues = null)
    {
        // Trim removes other whitespace, such as tabs or newlines, that the split on spaces leaves
        // in place.
        token = token.Trim();

        // Trimming with the quote character strips every leading and trailing quote, so ''a''
        // gives a and a lone ' gives an empty constant.
        if (token.StartsWith(CONST_TEXT_TOKEN_QUOTES) && token.EndsWith(CONST_TEXT_TOKEN_QUOTES))
            return new ConstantTextId(token.Trim(CONST_TEXT_TOKEN_QUOTES));

        // Any non-null dictionary, even an empty one, yields a PlaceholderTextId.
        return placeholderValues != null ? new PlaceholderTextId(token, placeholderValues) : new TextId(token);
    }
}
