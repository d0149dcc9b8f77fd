namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// The smallest unit <see cref="TimeSpanToPrettyStringConverter"/> writes, passed as its
    /// binding parameter; each includes the larger units before it.
    /// </summary>
    public enum TimeSpanAccuracy
    {
        DaysOnly,
        Hours,
        Minutes,
        Seconds,
        Milliseconds
    }
}
