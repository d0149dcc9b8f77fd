/*
 * Joins a sequence of ITextId tokens into one identifier. Key concatenates every token's key with
 * single spaces, while ResolveText resolves each token against a text dictionary, falls back to
 * the token's key for missing non-constant text, and lets ConstantTextId tokens suppress the space
 * before or after them. Equality and hashing follow the tokens in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Text;

/// <summary>
///     Represents a composite text identifier that combines multiple text identifiers.
/// </summary>
[Serializable]
public sealed class CompositeTextId : ITextId, IEquatable<CompositeTextId>
{
    private readonly ITextId[] _tokens;

    public CompositeTextId(params ITextId[] tokens)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        // IsEmpty is fixed at construction. For example, no tokens or a single ConstantTextId("")
        // both give true.
        IsEmpty = tokens.Length == 0 || tokens.All(x => x.IsEmpty);
    }

    [JsonConstructor]
    public CompositeTextId(IReadOnlyCollection<ITextId> tokens)
    {
        // The collection is copied into an array, so later changes to the caller's collection do
        // not affect this instance.
        _tokens = tokens?.ToArray() ?? throw new ArgumentNullException(nameof(tokens));
        IsEmpty = _tokens.Length == 0 || tokens.All(x => x.IsEmpty);
    }

    public IReadOnlyCollection<ITextId> Tokens => _tokens;

    public override string ToString()
    {
        return Key;
    }

    [JsonIgnore]
    public bool IsEmpty { get; }

    [JsonIgnore]
    public string Key
    {
        get
        {
            // Spacing flags are ignored here. For example, TextId "a" followed by
            // ConstantTextId(":") gives "a ':'", because ConstantTextId.Key wraps its text in
            // quotes.
            StringBuilder output = new();
            for (int i = 0; i < _tokens.Length; i++)
            {
                output.Append(_tokens[i].Key);
                if (i != _tokens.Length - 1)
                {
                    output.Append(' ');
                }
            }

            return output.ToString();
        }
    }

    public string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string>? onTextNotFoundCallback = null)
    {
        // A composite with no tokens resolves to null, not to an empty string.
        if (_tokens.Length == 0)
        {
            return null;
        }

        if (_tokens.Length == 1)
        {
            // A single token is returned as it resolves itself, with no key fallback and no
            // spacing handling.
            return _tokens[0].ResolveText(texts, onTextNotFoundCallback);
        }

        StringBuilder output = new();
        for (int i = 0; i < _tokens.Length; i++)
        {
            ITextId token = _tokens[i];
            string resolved = token.ResolveText(texts, onTextNotFoundCallback);

            // missing or malformed text -> hard coded constants
            if (string.IsNullOrEmpty(resolved) && !(token is ConstantTextId))
            {
                // A missing TextId resolves to an empty string (or null when texts is null), so
                // the key is shown instead. An empty constant stays empty.
                resolved = token.Key;
            }

            // check custom constant separators behavior
            ConstantTextId constantSeparator = token as ConstantTextId;
            // The previous token appended a trailing space. Drop it when this constant wants none
            // before it. For example, "a", ConstantTextId(":", false), "b" resolves to "A: B"
            // rather than "A : B".
            if (constantSeparator != null && !constantSeparator.DoAddSpaceBefore && output.Length > 0 && output[^1] == ' ')
            {
                output.Remove(output.Length - 1, 1);
            }

            output.Append(resolved);

            if (i != _tokens.Length - 1)
            {
                // A space follows every token except the last, unless that token is a constant
                // with DoAddSpaceAfter false.
                if (constantSeparator == null || constantSeparator.DoAddSpaceAfter)
                {
                    output.Append(' ');
                }
            }
        }

        return output.ToString();
    }

    public bool Equals(CompositeTextId other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Tokens are compared pairwise in order, so the same tokens in a different order are not
        // equal.
        if (_tokens.Length != other._tokens.Length)
        {
            return false;
        }

        for (int i = 0; i < _tokens.Length; i++)
        {
            if (!Equals(_tokens[i], other._tokens[i]))
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object obj)
    {
        return ReferenceEquals(this, obj) || (obj is CompositeTextId other && Equals(other));
    }

    public override int GetHashCode()
    {
        // The hash adds each token in order, then IsEmpty, which matches the order-sensitive
        // Equals.
        System.HashCode hash = new();
        foreach (ITextId token in _tokens)
        {
            hash.Add(token);
        }

        hash.Add(IsEmpty);
        return hash.ToHashCode();
    }

    public static bool operator ==(CompositeTextId left, CompositeTextId right)
    {
        // object.Equals returns true when both are null, false when only one is, and otherwise
        // calls the virtual Equals.
        return Equals(left, right);
    }

    public static bool operator !=(CompositeTextId left, CompositeTextId right)
    {
        return !Equals(left, right);
    }
}
