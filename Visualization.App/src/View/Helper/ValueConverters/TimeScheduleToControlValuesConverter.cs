using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.SubContent.Components.Values;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Converts a <see cref="IReadOnlyList{TimeScheduleEntryViewModel}"/> to a <see cref="List{TimingEntry}"/>.
    /// </summary>
    internal class TimeScheduleToControlValuesConverter : IValueConverter
    {
        /// <summary>
        /// Converts <paramref name="value"/> to a <see cref="List{TimingEntry}"/>.
        /// </summary>
        /// <param name="value">The <see cref="IReadOnlyList{TimeScheduleEntryViewModel}"/> value.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        /// <returns>The <see cref="List{TimingEntry}"/>.</returns>
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }
            if (value is not IReadOnlyList<TimeScheduleEntryViewModel> timeSchedule)
            {
                return null;
            }
            // The capacity of 7 suits one entry per weekday, but longer lists still grow the list.
            List<TimingEntry> entries = new List<TimingEntry>(7);
            foreach (TimeScheduleEntryViewModel entry in timeSchedule)
            {
                // Null phases stay null and mark the entry as inactive. An empty phase list still
                // counts as active.
                List<TimeSpanTuple>? phases = entry.Phases?.Select(x => new TimeSpanTuple(x.Item1, x.Item2)).ToList();
                TimingEntry newEntry = new(entry.DayOfWeek, phases, phases != null);
                entries.Add(newEntry);
            }
            return entries;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
