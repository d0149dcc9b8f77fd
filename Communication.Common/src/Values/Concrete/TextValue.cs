using System.Text.Json.Serialization;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     A text the user can change on the controller. An empty <see cref="AbstractValue{T}.Value" /> means the
///     controller shows its default text, named by <see cref="DefaultTextId" />.
/// </summary>
[Serializable]
public class TextValue : StringValue
{
    /// <summary>
    ///     The text shown while no custom text is set.
    /// </summary>
    public ITextId DefaultTextId { get; }

    /// <summary>
    ///     Creates a new text value.
    /// </summary>
    [JsonConstructor]
    public TextValue(string id, DateTime timeStamp, string value, bool isEditable, ITextId defaultTextId)
        : base(id, timeStamp, value, isEditable)
    {
        DefaultTextId = defaultTextId;
    }

    /// <inheritdoc />
    protected override bool EqualsValueMembers(StringValue other)
    {
        return base.EqualsValueMembers(other) && Equals(DefaultTextId, ((TextValue)other).DefaultTextId);
    }
}
