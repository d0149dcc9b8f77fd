namespace Communication.Common.Values;

/// <summary>
/// The answer of a predicate used when filtering a component tree: whether to keep the
/// descriptor, and the descriptor to keep in its place.
/// </summary>
public sealed class ConvertPredicateResult
{
    public ConvertPredicateResult(bool keepValueDescriptor, IValueDescriptor newValueDescriptor)
    {
        Accept = keepValueDescriptor;
        Converted = newValueDescriptor;
    }

    public bool Accept { get; }

    public IValueDescriptor Converted { get; }
}
