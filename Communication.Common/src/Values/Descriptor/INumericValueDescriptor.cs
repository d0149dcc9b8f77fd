namespace Communication.Common.Values.Descriptor;

/// <summary>
/// A descriptor of a number that is entered with a number of decimals and a step width.
/// </summary>
public interface INumericValueDescriptor<T> : IValueDescriptor
{
    int Decimals { get; }

    T StepWidth { get; }
}
