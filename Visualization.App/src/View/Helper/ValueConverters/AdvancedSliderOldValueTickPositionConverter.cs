using System;
using System.Globalization;
using System.Windows.Data;

namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Gives the x position (in pixels from the slider's left edge) at which the AdvancedSlider
    /// marks a value, e.g. the value before editing. Values: [0] the value, [1] Minimum,
    /// [2] Maximum, [3] the slider's ActualWidth, [4] the thumb's ActualWidth. The thumb's centre
    /// runs from half a thumb width to the width less half a thumb width, so the value is mapped
    /// onto that span. Example: 25 in 0..100 on a 210 px slider with a 10 px thumb gives 55.
    /// </summary>
    internal class AdvancedSliderOldValueTickPositionConverter : IMultiValueConverter
    {
        public virtual object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 5
                || values[0] is not double value
                || values[1] is not double minimum
                || values[2] is not double maximum
                || values[3] is not double sliderWidth
                || values[4] is not double thumbWidth)
            {
                return Binding.DoNothing;
            }

            double range = maximum - minimum;
            if (range <= 0 || double.IsNaN(range))
            {
                return Binding.DoNothing;
            }

            // A value outside the range is marked at the nearest end.
            double share = Math.Clamp((value - minimum) / range, 0, 1);
            return (thumbWidth / 2) + (share * Math.Max(0, sliderWidth - thumbWidth));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
