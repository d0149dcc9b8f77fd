using System.Text.Json.Serialization;

namespace Communication.Common.Values;

/// <summary>
/// Base of all concrete values: id, timestamp, the typed value and whether it may be edited.
/// </summary>
[Serializable]
public abstract class AbstractValue<T> : IValue
{
    protected AbstractValue(string id, DateTime timeStamp, T value, bool isEditable = false)
    {
        Id = id;
        Timestamp = timeStamp;
        Value = value;
        IsEditable = isEditable;
    }

    public string Id { get; }

    public DateTime Timestamp { get; }

    public T Value { get; }

    public bool IsEditable { get; }

    /// <summary>
    /// False when the controller reported the value as invalid (e.g. a broken sensor).
    /// </summary>
    [JsonInclude]
    public bool IsValid { get; internal set; } = true;

    public abstract double AsTrendValue { get; }

    public abstract bool EqualsIgnoreTimestamp(IValue other);

    public override string ToString() => Value?.ToString() ?? string.Empty;
}
