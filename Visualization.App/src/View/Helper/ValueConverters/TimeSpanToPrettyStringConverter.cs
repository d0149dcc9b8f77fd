using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;
using Visualization.App.Model.Common.Localization;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Converts a <see cref="TimeSpan"/> value to "prettier" and human readable text,
    /// for example: for 0 days, 0 hours, 15 minutes, 0 seconds, 0 milliseconds will be converted to "15 minutes", while for
    /// 1 day, 2 hours, 5 minutes, 10 seconds, 300 ms will be converted "1 day 2 hours, 5 minutes, 10 seconds, 300 milliseconds"
    /// with languages having localized units.
    /// </summary>
    [ValueConversion(typeof(TimeSpan), typeof(string))]
    internal class TimeSpanToPrettyStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            void AddCommaIfNecessary(StringBuilder stringBuilder)
            {
                // No comma comes before the first part, or after a lone leading '-'.
                if (stringBuilder.Length != 0 && (stringBuilder.Length != 1 || stringBuilder[0] != '-'))
                {
                    stringBuilder.Append(", ");
                }
            }
            void AppendNumberHandleNegativeValues(StringBuilder stringBuilder, int integerVal)
            {
                // Only the first part keeps its sign. For -1 day -2 h the text is "-1 day, 2" plus
                // the hour unit.
                if (stringBuilder.Length > 0 && stringBuilder[0] == '-')
                {
                    stringBuilder.Append(Math.Abs(integerVal));
                }
                else
                {
                    stringBuilder.Append(integerVal);
                }
            }
            if (value is not TimeSpan timeSpan)
            {
                return Binding.DoNothing;
            }
            TimeSpanAccuracy timeSpanAccuracy;
            if (parameter is TimeSpanAccuracy parameterOut)
            {
                timeSpanAccuracy = parameterOut;
            }
            else
            {
                timeSpanAccuracy = TimeSpanAccuracy.Milliseconds;
            }
            ViewLocalizationManager lm = ViewLocalizationManager.Instance;
            StringBuilder sb = new();
            // First append the number of days.
            int days = timeSpan.Days;
            if (days != 0)
            {
                sb.Append(days);
                sb.Append(' ');
                // Only the day count has a space before its unit.
                sb.Append(days == 1 ? lm.TXT_DAY : lm.TXT_DAYS);
            }
            // A span of less than one day gives an empty string here.
            if (timeSpanAccuracy == TimeSpanAccuracy.DaysOnly)
            {
                return sb.ToString();
            }
            // NOTE: For some reason TimeSpan.Hours are overflowing from 24 to 0 when hours are more than 24.
            //           If you calculate TimeSpan with 25 hours the same problem will happen.
            //           So a day has to be used in TimeSpan to display days accurately.
            int hours = timeSpan.Hours;
            if (hours != 0)
            {
                AddCommaIfNecessary(sb);
                AppendNumberHandleNegativeValues(sb, hours);
                sb.Append(lm.TXT_UNIT_HOUR);
            }
            if (timeSpanAccuracy == TimeSpanAccuracy.Hours)
            {
                return sb.ToString();
            }
            int minutes = timeSpan.Minutes;
            if (minutes != 0)
            {
                AddCommaIfNecessary(sb);
                AppendNumberHandleNegativeValues(sb, minutes);
                sb.Append(lm.TXT_UNIT_MINUTE);
            }
            if (timeSpanAccuracy == TimeSpanAccuracy.Minutes)
            {
                return sb.ToString();
            }
            int seconds = timeSpan.Seconds;
            if (seconds != 0)
            {
                AddCommaIfNecessary(sb);
                AppendNumberHandleNegativeValues(sb, seconds);
                sb.Append(lm.TXT_UNIT_SECOND);
            }
            if (timeSpanAccuracy == TimeSpanAccuracy.Seconds)
            {
                return sb.ToString();
            }
            int milliseconds = timeSpan.Milliseconds;
            if (milliseconds != 0)
            {
                AddCommaIfNecessary(sb);
                AppendNumberHandleNegativeValues(sb, milliseconds);
                sb.Append(lm.TXT_UNIT_MILLISECOND);
            }                       
            // A zero span, or one whose shown parts are all zero, gives an empty string.
            return sb.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
