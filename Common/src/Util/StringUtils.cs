/*
 * Extension helpers that format numbers as hex text, trim multi-line strings by line, match a
 * string against a set of candidates and render byte counts in binary units.
 */
using Common.Util;
using System.Runtime.CompilerServices;
using System.Text;

namespace Common.Util;

public static class StringUtils
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ToHexString(this byte value) => $"0x{value:X2}";

    /// <summary>
    /// Joins each byte as 0xNN with single spaces, e.g. {10, 255} gives "0x0A 0xFF"; null or empty
    /// input gives an empty string.
    /// </summary>
    public static string ToHexString(this byte[] value)
    {
        var stringBuilder = new StringBuilder();

        if (value != null)
        {
            for (var i = 0; i < value.Length; i++)
            {
                stringBuilder.Append($"0x{value[i]:X2}");
                if (i < value.Length - 1)
                    stringBuilder.Append(" ");
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// X2 sets only a minimum width, so 255 gives 0xFF but 4096 gives 0x1000; negative values show
    /// their two's-complement bits, e.g. -1 gives 0xFFFFFFFF.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ToHexString(this int value) => $"0x{value:X2}";

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ToHexString(this uint value) => $"0x{value:X2}";

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ToHexString(this short value) => $"0x{value:X2}";

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ToHexString(this ushort value) => $"0x{value:X2}";

    /// <summary>
    /// Drops the first skipAmount lines and rebuilds the rest with AppendLine, so every kept line
    /// ends in Environment.NewLine: "a\nb\nc" with 1 gives b and c, each followed by a newline.
    /// Zero or negative keeps all lines, and null or whitespace input comes back unchanged.
    /// </summary>
    public static string SkipLines(this string str, int skipAmount)
    {
        if (string.IsNullOrWhiteSpace(str))
            return str;

        var result = new StringBuilder(str.Length);
        var lineNumber = 0;
        using (var reader = new StringReader(str))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                if (lineNumber <= skipAmount)
                    continue;

                result.AppendLine(line);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Collects lines up to, but not including, the first one the predicate accepts; if none
    /// matches, all lines are kept, each ending in Environment.NewLine.
    /// </summary>
    public static string TakeUntil(this string str, Func<string, bool> predicate)
    {
        if (string.IsNullOrWhiteSpace(str))
            return str;

        var result = new StringBuilder(str.Length);
        using (var reader = new StringReader(str))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (predicate(line))
                    return result.ToString();
                result.AppendLine(line);
            }
        }

        return result.ToString();
    }

    public static bool EqualsAny(this string value, params string[] checkValues) => EqualsAny(value, checkValues, StringComparison.Ordinal);

    public static bool EqualsAnyIgnoreCase(this string value, params string[] checkValues) => EqualsAny(value, checkValues, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares each candidate against value, so a null value simply matches nothing.
    /// </summary>
    public static bool EqualsAny(string value, string[] checkValues, StringComparison comparison)
    {
        foreach (var checkValue in checkValues)
        {
            if (checkValue.Equals(value, comparison))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the same ordinal match as EqualsAny but also returns the candidate that matched, or
    /// null alongside false.
    /// </summary>
    public static (bool, string?) EqualsAnyGetMatch(this string value, params string[] checkValues)
    {
        foreach (var checkValue in checkValues)
        {
            if (checkValue.Equals(value, StringComparison.Ordinal))
                return (true, checkValue);
        }

        return (false, null);
    }

    /// <summary>
    /// Picks the largest binary unit not exceeding the value and prints up to two decimals in the
    /// culture's format, e.g. 1536 gives 1.5 KB and 1023 gives 1023 B; negative counts fall into
    /// the bytes branch.
    /// </summary>
    public static string ToPrettySizeString(long bytes, System.Globalization.CultureInfo culture)
    {
        const long TERA = 1099511627776;
        const long GIGA = 1073741824;
        const int MEGA = 1048576;
        const int KILO = 1024;

        string result;
        if (bytes < GIGA)
        {
            if (bytes < KILO)
                result = string.Format(culture, "{0} B", bytes);
            else if (bytes < MEGA)
                result = string.Format(culture, "{0:0.##} KB", bytes / (double)KILO);
            else
                result = string.Format(culture, "{0:0.##} MB", bytes / (double)MEGA);
        }
        else
        {
            if (bytes < TERA)
                result = string.Format(culture, "{0:0.##} GB", bytes / (double)GIGA);
            else
                result = string.Format(culture, "{0:0.##} TB", bytes / (double)TERA);
        }
        return result;
    }
}
