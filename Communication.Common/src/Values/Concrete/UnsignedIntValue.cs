using System.Text.Json.Serialization;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values.Concrete;

/// <summary>
///     An implementation of the value type in <see cref="AbstractValue{TValue}" /> with a TValue of an
///     <see langword="ulong" />; <see cref="Type" /> records the integer width the controller uses.
/// </summary>
[Serializable]
public class UnsignedIntValue : AbstractValue<ulong>, IEquatable<UnsignedIntValue>
{
    /// <summary>
    ///     The integer width of the value on the controller.
    /// </summary>
    public UIntType Type { get; }

    /// <summary>
    ///     Creates a new unsigned integer value.
    /// </summary>
    [JsonConstructor]
    public UnsignedIntValue(string id, DateTime timeStamp, ulong value, bool isEditable = false, UIntType type = UIntType.UInt32)
        : base(id, timeStamp, value, isEditable)
    {
        Type = type;
    }

    /// <inheritdoc />
    [JsonIgnore]
    public override double AsTrendValue => IsValid ? Value : double.NaN;

    /// <inheritdoc />
    public override bool EqualsIgnoreTimestamp(IValue? other)
    {
        return other is not null && other.GetType() == GetType() && EqualsValueMembers((UnsignedIntValue)other);
    }

    /// <inheritdoc />
    public bool Equals(UnsignedIntValue? other)
    {
        // Like the other values, full equality also requires the same timestamp.
        return other is not null && Timestamp == other.Timestamp && EqualsValueMembers(other);
    }

    private bool EqualsValueMembers(UnsignedIntValue other) => Value == other.Value && Type == other.Type;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is not null && obj.GetType() == GetType() && Equals((UnsignedIntValue)obj);

    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();
}
