/*
 * Wraps a string key as a text identifier that converts implicitly to and from string. Equality
 * and hashing use the ordinal key, so instances work as dictionary keys. ResolveText looks this
 * key up in a TextId-keyed dictionary of display texts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Text;

/// <summary>
///     Base implementation for text identifiers. Can be used like a
///     <see cref="string" /> as well.
/// </summary>
[Serializable]
public class TextId : ITextId, IEquatable<TextId>
{
    /// <summary>
    /// JSON carries the key through the public Key property and the constructor's key parameter
    /// instead of this field.
    /// </summary>
    [field: System.NonSerialized]
    [JsonIgnore]
    private readonly string _textId;

    [JsonConstructor]
    public TextId(string key)
    {
        // A null key is stored as empty, so _textId is not null after construction.
        _textId = key ?? string.Empty;
    }

    public static implicit operator string(TextId key)
    {
        return key?._textId ?? string.Empty;
    }

    public static implicit operator TextId(string value)
    {
        return new TextId(value ?? string.Empty);
    }

    public override string ToString()
    {
        return _textId ?? string.Empty;
    }

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrEmpty(_textId);

    public string Key => _textId ?? string.Empty;

    public virtual string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback)
    {
        if (texts == null)
        {
            return null;
        }

        // The lookup uses this instance's ordinal key hash and equality, so any TextId with the
        // same key string matches.
        if (!texts.TryGetValue(this, out string resolved))
        {
            // For a missing key, the callback's result is returned. If there is no callback or it
            // returns null, the result is an empty string.
            return onTextNotFoundCallback?.Invoke(this) ?? string.Empty;
        }

        // Found text that is blank is returned as-is, except when the key starts with "text-".
        // Then the key itself is shown.
        if (string.IsNullOrWhiteSpace(resolved) && _textId.StartsWith("text-", System.StringComparison.Ordinal))
        {
            return _textId;
        }

        return resolved;
    }

    public override bool Equals(object obj)
    {
        // A plain string with the same characters also counts as equal.
        return (obj is TextId other) ? Equals(other) : (obj is string text && string.Equals(_textId, text, System.StringComparison.Ordinal));
    }

    public override int GetHashCode()
    {
        return _textId?.GetHashCode(System.StringComparison.Ordinal) ?? 0;
    }

    public static bool operator ==(TextId left, TextId right)
    {
        // Two nulls are equal, and null never equals a non-null instance.
        if (left is null)
        {
            return right is null;
        }

        return left.Equals(right);
    }

    public static bool operator !=(TextId left, TextId right)
    {
        return !(left == right);
    }

    public bool Equals(TextId other)
    {
        if (other is null)
        {
            return false;
        }

        return string.Equals(_textId, other._textId, System.StringComparison.Ordinal);
    }
}
