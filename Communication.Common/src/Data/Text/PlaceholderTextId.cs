/*
 * A TextId whose resolved text has placeholder names replaced by given values after the normal key
 * lookup. Lookup, equality and hashing are inherited from TextId, so only the key matters there.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Text;

/// <summary>
///     Represents a text identifier that includes placeholders for dynamic content.
/// </summary>
[Serializable]
public sealed class PlaceholderTextId : TextId, IEquatable<PlaceholderTextId>
{
    [JsonConstructor]
    public PlaceholderTextId(string key, IReadOnlyDictionary<string, string> placeholderValues) : base(key)
    {
        // May be null. ResolveText then skips substitution.
        PlaceholderValues = placeholderValues;
    }

    /// <summary>
    ///     Placeholder names and corresponding values.
    /// </summary>
    public IReadOnlyDictionary<string, string> PlaceholderValues { get; }

    public override string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback)
    {
        string resolved = base.ResolveText(texts, onTextNotFoundCallback);

        if (!string.IsNullOrEmpty(resolved))
        {
            // Substitution runs only on non-empty text containing '{' and when at least one pair
            // exists. Each name is matched as literal text. For example, name "{n}" with value "3"
            // turns "Count {n}" into "Count 3".
            if (PlaceholderValues?.Count > 0 && resolved.Contains('{', System.StringComparison.Ordinal))
            {
                foreach ((string name, string value) in PlaceholderValues)
                {
                    // Pairs are applied one after another in dictionary order, so a value inserted
                    // earlier can be matched by a later name.
                    resolved = resolved.Replace(name, value, System.StringComparison.Ordinal);
                }
            }
        }

        return resolved;
    }

    public bool Equals(PlaceholderTextId other)
    {
        // PlaceholderValues take no part in equality. Two instances with the same key but
        // different values are equal.
        return base.Equals(other);
    }

    public override bool Equals(object obj)
    {
        return base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public static bool operator ==(PlaceholderTextId left, PlaceholderTextId right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(PlaceholderTextId left, PlaceholderTextId right)
    {
        return !Equals(left, right);
    }
}
