using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Communication.Common.Data.Text;

/// <summary>
///     Represents a constant text identifier that does not need to be resolved.
///     Includes optional spacing when combined with other identifiers.
/// </summary>
[Serializable]
public sealed class ConstantTextId : ITextId, IEquatable<ConstantTextId>
{
    /// <summary>
    /// A null constant becomes empty, which makes IsEmpty true and resolves to empty text.
    /// </summary>
    [JsonConstructor]
    public ConstantTextId(string constant, bool doAddSpaceBefore = true, bool doAddSpaceAfter = true)
    {
        Constant = constant ?? string.Empty;
        DoAddSpaceBefore = doAddSpaceBefore;
        DoAddSpaceAfter = doAddSpaceAfter;
    }

    public string Constant { get; }

    /// <summary>
    ///     Whether to add a space before the text inside a <see cref="CompositeTextId" />.
    /// </summary>
    public bool DoAddSpaceBefore { get; }

    /// <summary>
    ///     Whether to add a space after the text inside a <see cref="CompositeTextId" />.
    /// </summary>
    public bool DoAddSpaceAfter { get; }

    public override string ToString()
    {
        return $"'{Constant}'";
    }

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrEmpty(Constant);

    /// <summary>
    /// Quoted, so a constant's key never reads as bare text. CompositeTextId.Key shows constants
    /// this way.
    /// </summary>
    [JsonIgnore]
    public string Key => $"'{Constant}'";

    /// <summary>
    /// The dictionary and callback are ignored, because the constant is its own text.
    /// </summary>
    public string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback = null)
    {
        return Constant;
    }

    public string ResolveText()
    {
        return Constant;
    }

    /// <summary>
    /// Compares the text only, so two constants with different spacing flags are equal.
    /// </summary>
    public bool Equals(ConstantTextId other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Constant == other.Constant;
    }

    public override bool Equals(object obj)
    {
        return ReferenceEquals(this, obj) || (obj is ConstantTextId other && Equals(other));
    }

    /// <summary>
    /// An ordinal hash of the text alone, matching Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return Constant?.GetHashCode(System.StringComparison.Ordinal) ?? 0;
    }

    public static bool operator ==(ConstantTextId left, ConstantTextId right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(ConstantTextId left, ConstantTextId right)
    {
        return !Equals(left, right);
    }
}
