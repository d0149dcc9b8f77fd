namespace Communication.Common.Values;

/// <summary>
/// One value read from or written to a controller, identified by the id of its descriptor.
/// </summary>
public interface IValue
{
    /// <summary>
    /// The timestamp of values that were not read from a controller (limits, defaults).
    /// </summary>
    static readonly DateTime TIME_STAMP_DEFAULT = DateTime.MinValue;

    string Id { get; }

    DateTime Timestamp { get; }

    bool IsEditable { get; }

    bool IsValid { get; }

    /// <summary>
    /// The value as a number for trends; NaN when it has none or is invalid.
    /// </summary>
    double AsTrendValue { get; }

    bool EqualsIgnoreTimestamp(IValue other);
}
