using System;
using System.Collections.Generic;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// One day row of the <see cref="TimeScheduleControl"/>: the weekday, its switching phases
    /// (start and end within the day) and whether the day is active (has a phase list at all).
    /// </summary>
    public record TimingEntry(DayOfWeek DayOfWeek, List<TimeSpanTuple>? Phases, bool IsActive);
}
