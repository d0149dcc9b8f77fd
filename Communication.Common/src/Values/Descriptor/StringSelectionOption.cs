using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Serialization;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;

/// <summary>
///     Defines an selectable option in a <see cref="IDescriptor" /> with a unique id, an <see cref="ITextId" />
///     that represents the option in the UI.
/// </summary>
[Serializable]
public class StringSelectionOption :
    IEquatable<StringSelectionOption>
{
    /// <summary>
    ///     The key of this option. This has to be unique in combination with the Icon.
    /// </summary>
    public int Key { get; }

    /// <summary>
    ///     The <see cref="ITextId" /> that represents this option in the UI.
    /// </summary>
    public ITextId TextId { get; }

    /// <summary>
    ///     The id of the icon representing this option visually in the UI.
    /// </summary>
    public string? IconId { get; }

    /// <summary>
    ///     Permission necessary to be able to pick this option.
    /// </summary>
    public Permission WritePermission { get; }

    /// <summary>
    ///     Creates a new <see cref="StringSelectionOption" />
    /// </summary>
    public StringSelectionOption(int key, ITextId textId)
    {
        // IconId stays null and WritePermission keeps its default value, so an option built here
        // is not equal to one built with an explicit permission.
        Key = key;
        TextId = textId;
    }

    /// <summary>
    ///     Creates a new <see cref="StringSelectionOption" />
    /// </summary>
    [JsonConstructor]
    public StringSelectionOption(int key, ITextId textId, string? iconId, Permission writePermission)
    {
        Key = key;
        TextId = textId;
        IconId = iconId;
        WritePermission = writePermission;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append("StringSelectionOption");
        sb.Append(" { ");

        // Key is formatted with the invariant culture, so the text does not change with the thread
        // culture.
        sb.Append("Key")
            .Append("=")
            .Append(Key.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(", ");
        sb.Append("TextId")
            .Append("='")
            .Append(TextId)
            .Append("'");
        sb.Append(", ");
        sb.Append("IconId")
            .Append("=")
            .Append(IconId);
        sb.Append(", ");
        sb.Append("WritePermission")
            .Append("=")
            .Append(WritePermission);

        sb.Append(" }");

        return sb.ToString();
    }

    /// <inheritdoc />
    public bool Equals(StringSelectionOption? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // All four members take part in equality, so two options with the same Key but different
        // icons or permissions count as distinct.
        return Key == other.Key
               && Equals(TextId, other.TextId)
               && IconId == other.IconId
               && WritePermission == other.WritePermission;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // An exact runtime type match is required, so an instance of a derived type is never equal
        // to a plain StringSelectionOption.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((StringSelectionOption)obj);
    }

    /// <inheritdoc />
    [SuppressMessage(
        "Sonar Code Smell",
        "S2328:\"GetHashCode\" should not reference mutable fields",
        Justification = "We checked, all necessary fields are readonly")]
    public override int GetHashCode()
    {
        // This hashes the same four members that Equals compares, so equal options always share a
        // hash code.
        return HashCode.Combine(Key, TextId, IconId, (int)WritePermission);
    }

    /// <summary>
    ///     Checks to <see cref="StringSelectionOption" />s for equality.
    /// </summary>
    public static bool operator ==(StringSelectionOption? left, StringSelectionOption? right)
    {
        return Equals(left, right);
    }

    /// <summary>
    ///     Checks to <see cref="StringSelectionOption" />s for inequality.
    /// </summary>
    public static bool operator !=(StringSelectionOption? left, StringSelectionOption? right)
    {
        return !Equals(left, right);
    }
}
