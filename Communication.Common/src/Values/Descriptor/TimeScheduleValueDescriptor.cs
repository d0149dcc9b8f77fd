/*
 * Describes a time schedule value tagged with a TimeScheduleType. The public constructor fixes
 * that type to ValueAsWeek, and subclasses choose it through the protected one. The legacy
 * subclass uses ValuePerDay, holds a list of time windows and records each window's WindowId in
 * ReferencedValueIds. GetTimeWindowAsDescriptor splits one window into its own legacy descriptor
 * carrying the parent's permissions, configuration info and category.
 */
using System.Text.Json.Serialization;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor;

[Serializable]
public class TimeScheduleValueDescriptor : AbstractValueDescriptor<TimeScheduleValue>
{
    public TimeScheduleValueDescriptor(string id) :
        base(id)
    {
        ScheduleType = TimeScheduleType.ValueAsWeek;
    }

    protected TimeScheduleValueDescriptor(string id, TimeScheduleType type) :
        base(id)
    {
        ScheduleType = type;
    }

    public TimeScheduleType ScheduleType { get; }

    public override DescriptorType DescriptorType
    {
        get => DescriptorType.TimeSchedule;
    }

    /// <summary>
    /// A schedule has no numeric range, so both getters always return false with NaN.
    /// </summary>
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        minValue = double.NaN;
        return false;
    }

    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        maxValue = double.NaN;
        return false;
    }
}

[Serializable]
public class TimeScheduleValueDescriptorLegacy : TimeScheduleValueDescriptor
{
    public IReadOnlyList<TimeScheduleWindow> TimeWindows { get; }

    [JsonConstructor]
    public TimeScheduleValueDescriptorLegacy(string id, IReadOnlyList<TimeScheduleWindow> timeWindows) :
        base(id, TimeScheduleType.ValuePerDay)
    {
        // A null list becomes an empty one and the constructor returns early, before
        // ReferencedValueIds is assigned, so that property stays as the base left it.
        if (timeWindows == null)
        {
            TimeWindows = new List<TimeScheduleWindow>(0);
            return;
        }
        TimeWindows = timeWindows;
        // Two windows with ids "a" and "b" give ReferencedValueIds ["a", "b"] in list order, and
        // duplicate ids are kept.
        var referencedValueIds = new List<string>(timeWindows.Count);
        referencedValueIds.AddRange(timeWindows.Select(x => x.WindowId));
        ReferencedValueIds = referencedValueIds;
    }

    /// <summary>
    /// Builds a one-window descriptor whose id is the window's WindowId, and a null window throws
    /// ArgumentNullException. The copied fields are set through IValueDescriptorWritable, and
    /// ConfigurationInfo is read through IValueDescriptor.
    /// </summary>
    public TimeScheduleValueDescriptorLegacy GetTimeWindowAsDescriptor(TimeScheduleWindow window)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        var desc = new TimeScheduleValueDescriptorLegacy(window.WindowId, new List<TimeScheduleWindow>(1)
        {
            window,
        });
        ((IValueDescriptorWritable)desc).ReadPermission = ReadPermission;
        ((IValueDescriptorWritable)desc).WritePermission = WritePermission;
        ((IValueDescriptorWritable)desc).ConfigurationInfo = ((IValueDescriptor)this).ConfigurationInfo;
        ((IValueDescriptorWritable)desc).ValueCategory = ValueCategory;
        return desc;
    }
}
