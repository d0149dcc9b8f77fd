using System.Globalization;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Visualization.App.Utils;

namespace Visualization.App;

/// <summary>
/// Hands the app's value formatting (<see cref="ValueConversionUtil"/>) to the parts that only know
/// <see cref="IValueConversionUtil"/>, such as the OPC UA server plug-in; texts follow the UI culture.
/// </summary>
internal sealed class ValueConversionUtilProxy : IValueConversionUtil
{
    private ValueConversionUtilProxy()
    {
    }

    public static ValueConversionUtilProxy Instance { get; } = new();

    public string ToString(in ValueAndDescriptor valueAndDescriptor)
    {
        return ValueConversionUtil.ToString(in valueAndDescriptor, CultureInfo.CurrentUICulture);
    }

    public string ToString(DayOfWeek dayOfWeek)
    {
        return CultureInfo.CurrentUICulture.DateTimeFormat.GetDayName(dayOfWeek);
    }

    public bool TryConvertToNumericValue(ref IValue value, out double numericValue)
    {
        return ValueConversionUtil.TryConvertToNumericValue(in value, out numericValue);
    }

    public bool TryConvertToBooleanValue(ref IValue value, out bool booleanValue)
    {
        return ValueConversionUtil.TryConvertToBooleanValue(in value, out booleanValue);
    }
}
