namespace Communication.Common.Values.Service;

/// <summary>
/// Turns values into display texts and numbers; the app registers its implementation so the
/// clients and plugins can use it.
/// </summary>
public interface IValueConversionUtil
{
    string ToString(in ValueAndDescriptor valueAndDescriptor);

    string ToString(DayOfWeek dayOfWeek);

    bool TryConvertToNumericValue(ref IValue value, out double numericValue);

    bool TryConvertToBooleanValue(ref IValue value, out bool booleanValue);
}
