using System.Text.Json.Serialization;

namespace Communication.Common.Data.Text;

/// <summary>
/// A text that is looked up in a controller language file (or app resources) when shown. Written
/// to JSON with a "$type" discriminator, so a stored id reads back as its own kind.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(TextId), nameof(TextId))]
[JsonDerivedType(typeof(PlaceholderTextId), nameof(PlaceholderTextId))]
[JsonDerivedType(typeof(ConstantTextId), nameof(ConstantTextId))]
[JsonDerivedType(typeof(CompositeTextId), nameof(CompositeTextId))]
[JsonDerivedType(typeof(AppResourceTextId), nameof(AppResourceTextId))]
public interface ITextId
{
    bool IsEmpty { get; }

    string Key { get; }

    /// <summary>
    /// The text for this id from <paramref name="texts"/>; a missing text goes to
    /// <paramref name="onTextNotFoundCallback"/>.
    /// </summary>
    string ResolveText(IReadOnlyDictionary<TextId, string> texts, Func<ITextId, string> onTextNotFoundCallback = null);
}
