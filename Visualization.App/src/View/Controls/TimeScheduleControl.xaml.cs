/*
 * Defines an immutable pair of TimeSpan values compared by value, and the code-behind of a WPF
 * control whose inputs are dependency properties that XAML can bind: a list of TimingEntry items,
 * two edit-button flags and an async command taking a DayOfWeek. HeaderHourValues can be read by
 * anyone but set only through a private key. The constructor just loads the XAML-defined content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Visualization.App.View.Controls;

/// <summary>
/// Two tuples are equal only when both Start and End match; nothing checks that Start is before
/// End.
/// </summary>
public readonly struct TimeSpanTuple : IEquatable<TimeSpanTuple>
{
    public TimeSpan Start { get; }
    public TimeSpan End { get; }

    public TimeSpanTuple(TimeSpan start, TimeSpan end)
    {
        Start = start;
        End = end;
    }
    public bool Equals(TimeSpanTuple other) => Start.Equals(other.Start) && End.Equals(other.End);
    public override bool Equals(object? obj) => obj is TimeSpanTuple a && Equals(a);

    /// <summary>
    /// Hashing the same two fields that Equals compares keeps equal tuples hashing alike in
    /// dictionaries and sets.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Start, End);

    public static bool operator ==(TimeSpanTuple left, TimeSpanTuple right) => left.Equals(right);
    public static bool operator !=(TimeSpanTuple left, TimeSpanTuple right) => !left.Equals(right);
}

/// <summary>
///     Interaction logic for TimeScheduleControl.xaml
/// </summary>
public partial class TimeScheduleControl
{
    #region dependency properties
    /// <summary>
    ///     Dependency property for the TimingDays.
    /// </summary>
    public static readonly DependencyProperty TimingDaysProperty =
        DependencyProperty.Register(nameof(TimingDays), typeof(List<TimingEntry>), typeof(TimeScheduleControl),
            new FrameworkPropertyMetadata(null));
    /// <summary>
    /// The getter uses "as", so it returns null both when nothing was set (the metadata default is
    /// null) and when the stored value is not a List&lt;TimingEntry&gt;.
    /// </summary>
    public List<TimingEntry>? TimingDays
    {
        get => GetValue(TimingDaysProperty) as List<TimingEntry>;
        set => SetValue(TimingDaysProperty, value);
    }

    /// <summary>
    ///     Dependency property for the DoShowEditButton state.
    /// </summary>
    public static readonly DependencyProperty DoShowEditButtonProperty =
        DependencyProperty.Register(nameof(DoShowEditButton), typeof(bool), typeof(TimeScheduleControl),
            new FrameworkPropertyMetadata(true));
    public bool DoShowEditButton
    {
        get => (bool)GetValue(DoShowEditButtonProperty);
        set => SetValue(DoShowEditButtonProperty, value);
    }

    /// <summary>
    ///     Dependency property for the IsEditButtonEnabled state.
    /// </summary>
    public static readonly DependencyProperty IsEditButtonEnabledProperty =
        DependencyProperty.Register(nameof(IsEditButtonEnabled), typeof(bool), typeof(TimeScheduleControl),
            new FrameworkPropertyMetadata(true));
    public bool IsEditButtonEnabled
    {
        get => (bool)GetValue(IsEditButtonEnabledProperty);
        set => SetValue(IsEditButtonEnabledProperty, value);
    }

    /// <summary>
    /// Because the key is private, only this class or a derived one can change the value. The
    /// default Enumerable.Range(0, 25) yields 25 values, 0 through 24. It is a single list object
    /// held in the metadata, so every instance starts with that same list.
    /// </summary>
    private static readonly DependencyPropertyKey HoursPerDayPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(HeaderHourValues)
        , typeof(IReadOnlyList<int>)
        , typeof(TimeScheduleControl)
        , new FrameworkPropertyMetadata(Enumerable.Range(0, 25).ToList())
    );

    /// <summary>
    ///     Dependency property for the HeaderHourValues.
    /// </summary>
    public static readonly DependencyProperty HeaderHourValuesProperty = HoursPerDayPropertyKey.DependencyProperty;

    public IReadOnlyList<int> HeaderHourValues
    {
        get => (IReadOnlyList<int>)GetValue(HeaderHourValuesProperty);
        // The setter must go through the key, because calling SetValue with the public read-only
        // property throws.
        protected set => SetValue(HoursPerDayPropertyKey, value);
    }

    /// <summary>
    ///     Dependency property for the EditPhasesCommand.
    /// </summary>
    public static readonly DependencyProperty EditPhasesCommandProperty =
        DependencyProperty.Register(nameof(EditPhasesCommand), typeof(ZENROVEX.MVVM.Command.IAsyncCommand<DayOfWeek>), typeof(TimeScheduleControl),
            new FrameworkPropertyMetadata(null));
    /// <summary>
    /// As with TimingDays, the "as" cast returns null when the command is unset or has another
    /// type.
    /// </summary>
    public ZENROVEX.MVVM.Command.IAsyncCommand<DayOfWeek>? EditPhasesCommand
    {
        get => GetValue(EditPhasesCommandProperty) as ZENROVEX.MVVM.Command.IAsyncCommand<DayOfWeek>;
        set => SetValue(EditPhasesCommandProperty, value);
    }
    #endregion dependency properties

    /// <summary>
    /// Default constructor
    /// </summary>
    public TimeScheduleControl()
    {
        // InitializeComponent builds the XAML-defined content, so anything that uses it must run
        // after this call.
        InitializeComponent();
    }
}
