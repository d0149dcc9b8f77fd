namespace Common.Util;

/// <summary>
/// Helpers over the values of an enum type, in the order of their numeric values.
/// </summary>
public static class EnumExtensions
{
    /// <summary>All values, beginning with <paramref name="first"/> and wrapping around (Monday..Sunday).</summary>
    public static IEnumerable<T> GetEnumValuesStartingWith<T>(this T first) where T : struct, Enum
    {
        var values = Enum.GetValues<T>().Distinct().ToList();
        var index = values.IndexOf(first);
        return values.Skip(index).Concat(values.Take(index));
    }

    /// <summary>All values from <paramref name="min"/> up to <paramref name="max"/>, both included.</summary>
    public static IEnumerable<T> GetEnumValuesRange<T>(this T min, T max) where T : struct, Enum
    {
        return Enum.GetValues<T>().Distinct().Where(x => Comparer<T>.Default.Compare(x, min) >= 0 && Comparer<T>.Default.Compare(x, max) <= 0);
    }

    /// <summary>
    /// Maps an enum value to the member of <typeparamref name="T"/> with the same name. When there is
    /// none, <paramref name="result"/> is <paramref name="fallback"/> and false is returned.
    /// </summary>
    public static bool TryMapEnum<T>(this Enum value, T fallback, out T result) where T : struct, Enum
    {
        if (value is not null && Enum.TryParse(value.ToString(), false, out result) && Enum.IsDefined(result))
        {
            return true;
        }

        result = fallback;
        return false;
    }
}
