namespace Visualization.App.View.Helper.Data
{
    /// <summary>
    /// A whole number that may carry a localized text shown in its place (e.g. a module number
    /// with a special-case name). Ordered by the number.
    /// </summary>
    public readonly record struct LocalizedInt(int Value, string? Text)
    {
        public static LocalizedInt Zero => new(0, null);

        public static LocalizedInt MinValue => new(int.MinValue, null);

        public static LocalizedInt MaxValue => new(int.MaxValue, null);

        public static bool operator <(LocalizedInt left, LocalizedInt right) => left.Value < right.Value;

        public static bool operator >(LocalizedInt left, LocalizedInt right) => left.Value > right.Value;
    }
}
