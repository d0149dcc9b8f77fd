using System.Text.Json.Serialization;
using Communication.Common.Data;

namespace Communication.Common.Values;

/// <summary>
/// A descriptor limit: either a static value (left) or the id of the value that holds it (right).
/// Its own TryGet/Get take the static value, so <c>TryGet(out var x)</c> is not ambiguous.
/// </summary>
[Serializable]
public sealed class ValueOrReference<T> : Variant<T, string>
{
    public ValueOrReference(T value) : base(value)
    {
    }

    [JsonConstructor]
    public ValueOrReference(bool isLeft, T leftTypeValue, string rightTypeValue)
        : base(isLeft, leftTypeValue, rightTypeValue)
    {
    }

    public static ValueOrReference<T> Reference(string valueId) => new(false, default, valueId);

    public static implicit operator ValueOrReference<T>(T value) => new(value);

    public new bool TryGet(out T value) => base.TryGet(out value);

    public new void Get(out T value) => base.Get(out value);
}
