namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Whether a schedule is one value for the whole week or one value per day.
/// </summary>
public enum TimeScheduleType
{
    ValueAsWeek = 0,
    ValuePerDay,
}
