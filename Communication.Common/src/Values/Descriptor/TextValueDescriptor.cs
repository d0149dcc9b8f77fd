/*
 * Extends the string descriptor with an ITextId held as DefaultTextId, keeping the length limits
 * and their check from StringValueDescriptor.
 */
using System.Text.Json.Serialization;
using Communication.Common.Data.Text;

namespace Communication.Common.Values.Descriptor;


[Serializable]
public class TextValueDescriptor : StringValueDescriptor
{
    public ITextId DefaultTextId { get; }

    /// <summary>
    /// On JSON reading, the lengths arrive through the included MinLength and MaxLength properties,
    /// not through this constructor.
    /// </summary>
    [JsonConstructor]
    public TextValueDescriptor(string id, ITextId defaultTextId) :
        base(id)
    {
        DefaultTextId = defaultTextId;
    }

    public TextValueDescriptor(string id,
                               ITextId defaultTextId,
                               int minLength,
                               int maxLength) :
        base(id, minLength, maxLength)
    {
        DefaultTextId = defaultTextId;
    }
}
