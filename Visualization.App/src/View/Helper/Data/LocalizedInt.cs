/*
 * Pairs an int with an optional display text and implements the generic-math number interfaces, so
 * generic code such as AbstractNumericUpDown<T> can step, bound, parse and format it. Ordering,
 * sign tests and arithmetic use only the int. Every arithmetic, parse and conversion result has a
 * null Text, so stepping a value drops its text. Formatting returns the text when there is one and
 * ignores the format; otherwise it formats the int. The record's generated equality compares both
 * fields, unlike the comparison operators.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace Visualization.App.View.Helper.Data
{
    /// <summary>
    /// A whole number that may carry a localized text shown in its place (e.g. a module number
    /// with a special-case name). Ordered by the number. It is a number for the generic
    /// up-down control (<c>AbstractNumericUpDown&lt;LocalizedInt&gt;</c>): arithmetic and parsing
    /// work on the number and give results without a text; formatting gives the text when there
    /// is one.
    /// </summary>
    public readonly record struct LocalizedInt(int Value, string? Text) : INumber<LocalizedInt>, IMinMaxValue<LocalizedInt>
    {
        /// <summary>
        /// Neither identity carries a text, so Zero + x keeps x's number but loses its text.
        /// </summary>
        public static LocalizedInt Zero => new(0, null);

        public static LocalizedInt One => new(1, null);

        /// <summary>
        /// These are the int bounds without a text. AbstractNumericUpDown steps against them when
        /// EnforceBoundaries is off: IncreaseValue with Value int.MaxValue - 1 and step 1 tests
        /// value &gt; int.MaxValue - 1, gets false, and sets int.MaxValue.
        /// </summary>
        public static LocalizedInt MinValue => new(int.MinValue, null);

        public static LocalizedInt MaxValue => new(int.MaxValue, null);

        public static int Radix => 10;

        public static LocalizedInt AdditiveIdentity => Zero;

        public static LocalizedInt MultiplicativeIdentity => One;

        /// <summary>
        /// Comparisons look only at the number, while the record's == compares Value and Text. For
        /// example, (3, "Auto") &lt;= (3, null) and &gt;= are both true and CompareTo returns 0,
        /// yet == is false. Because UpdateValueString compares a parsed number (null Text) with ==,
        /// typed text is never kept for a value that has a text.
        /// </summary>
        public static bool operator <(LocalizedInt left, LocalizedInt right) => left.Value < right.Value;

        public static bool operator >(LocalizedInt left, LocalizedInt right) => left.Value > right.Value;

        public static bool operator <=(LocalizedInt left, LocalizedInt right) => left.Value <= right.Value;

        public static bool operator >=(LocalizedInt left, LocalizedInt right) => left.Value >= right.Value;

        /// <summary>
        /// Arithmetic runs on the int and drops both texts: stepping (5, "Auto") by (1, null) gives
        /// (6, null).
        /// </summary>
        public static LocalizedInt operator +(LocalizedInt left, LocalizedInt right) => new(left.Value + right.Value, null);

        public static LocalizedInt operator -(LocalizedInt left, LocalizedInt right) => new(left.Value - right.Value, null);

        public static LocalizedInt operator *(LocalizedInt left, LocalizedInt right) => new(left.Value * right.Value, null);

        public static LocalizedInt operator /(LocalizedInt left, LocalizedInt right) => new(left.Value / right.Value, null);

        public static LocalizedInt operator %(LocalizedInt left, LocalizedInt right) => new(left.Value % right.Value, null);

        public static LocalizedInt operator ++(LocalizedInt value) => new(value.Value + 1, null);

        public static LocalizedInt operator --(LocalizedInt value) => new(value.Value - 1, null);

        public static LocalizedInt operator +(LocalizedInt value) => value;

        public static LocalizedInt operator -(LocalizedInt value) => new(-value.Value, null);

        public int CompareTo(LocalizedInt other) => Value.CompareTo(other.Value);

        /// <summary>
        /// Null sorts before every value (result 1); any other type throws ArgumentException.
        /// </summary>
        public int CompareTo(object? obj) => obj is LocalizedInt other ? CompareTo(other) : obj is null ? 1 : throw new ArgumentException($"Object must be of type {nameof(LocalizedInt)}.", nameof(obj));

        /// <summary>The text when there is one, else the number (as the views show it).</summary>
        public override string ToString() => ToString(null, CultureInfo.CurrentCulture);

        /// <summary>The text when there is one, else the number in the given format.</summary>
        public string ToString(string? format, IFormatProvider? formatProvider) => Text ?? Value.ToString(format, formatProvider);

        /// <summary>
        /// The text is written only when all of it fits. With a 3-char span and Text "Auto",
        /// nothing is written, charsWritten is 0 and false is returned; without a text, the format
        /// applies to the int.
        /// </summary>
        public bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider)
        {
            if (Text is null)
            {
                return Value.TryFormat(destination, out charsWritten, format, provider);
            }

            charsWritten = Text.TryCopyTo(destination) ? Text.Length : 0;
            return charsWritten == Text.Length;
        }

        /// <summary>
        /// Parsing reads only a number, so a value's display text cannot be parsed back;
        /// int.Parse's FormatException or OverflowException passes through.
        /// </summary>
        public static LocalizedInt Parse(string s, NumberStyles style, IFormatProvider? provider) => new(int.Parse(s, style, provider), null);

        public static LocalizedInt Parse(ReadOnlySpan<char> s, NumberStyles style, IFormatProvider? provider) => new(int.Parse(s, style, provider), null);

        public static LocalizedInt Parse(string s, IFormatProvider? provider) => new(int.Parse(s, provider), null);

        public static LocalizedInt Parse(ReadOnlySpan<char> s, IFormatProvider? provider) => new(int.Parse(s, provider), null);

        /// <summary>
        /// A null string becomes an empty span, so TryParse returns false instead of throwing.
        /// </summary>
        public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out LocalizedInt result) => TryParse(s.AsSpan(), style, provider, out result);

        public static bool TryParse(ReadOnlySpan<char> s, NumberStyles style, IFormatProvider? provider, out LocalizedInt result)
        {
            // result is set even on failure, to the number int.TryParse left (0) with no text.
            bool parsed = int.TryParse(s, style, provider, out int value);
            result = new LocalizedInt(value, null);
            return parsed;
        }

        /// <summary>
        /// Without a style, NumberStyles.Integer is used; AbstractNumericUpDown passes
        /// NumberStyles.Number, which also accepts group separators and a decimal point.
        /// </summary>
        public static bool TryParse(string? s, IFormatProvider? provider, out LocalizedInt result) => TryParse(s, NumberStyles.Integer, provider, out result);

        public static bool TryParse(ReadOnlySpan<char> s, IFormatProvider? provider, out LocalizedInt result) => TryParse(s, NumberStyles.Integer, provider, out result);

        /// <summary>
        /// Math.Abs throws OverflowException for int.MinValue.
        /// </summary>
        public static LocalizedInt Abs(LocalizedInt value) => new(Math.Abs(value.Value), null);

        public static bool IsCanonical(LocalizedInt value) => true;

        public static bool IsComplexNumber(LocalizedInt value) => false;

        public static bool IsEvenInteger(LocalizedInt value) => int.IsEvenInteger(value.Value);

        public static bool IsFinite(LocalizedInt value) => true;

        public static bool IsImaginaryNumber(LocalizedInt value) => false;

        public static bool IsInfinity(LocalizedInt value) => false;

        public static bool IsInteger(LocalizedInt value) => true;

        public static bool IsNaN(LocalizedInt value) => false;

        public static bool IsNegative(LocalizedInt value) => value.Value < 0;

        public static bool IsNegativeInfinity(LocalizedInt value) => false;

        public static bool IsNormal(LocalizedInt value) => value.Value != 0;

        public static bool IsOddInteger(LocalizedInt value) => int.IsOddInteger(value.Value);

        public static bool IsPositive(LocalizedInt value) => value.Value >= 0;

        public static bool IsPositiveInfinity(LocalizedInt value) => false;

        public static bool IsRealNumber(LocalizedInt value) => true;

        public static bool IsSubnormal(LocalizedInt value) => false;

        public static bool IsZero(LocalizedInt value) => value.Value == 0;

        public static LocalizedInt MaxMagnitude(LocalizedInt x, LocalizedInt y) => new(int.MaxMagnitude(x.Value, y.Value), null);

        public static LocalizedInt MaxMagnitudeNumber(LocalizedInt x, LocalizedInt y) => MaxMagnitude(x, y);

        public static LocalizedInt MinMagnitude(LocalizedInt x, LocalizedInt y) => new(int.MinMagnitude(x.Value, y.Value), null);

        public static LocalizedInt MinMagnitudeNumber(LocalizedInt x, LocalizedInt y) => MinMagnitude(x, y);

        // Conversions to and from other number types go through the int.
        static bool INumberBase<LocalizedInt>.TryConvertFromChecked<TOther>(TOther value, out LocalizedInt result) => TryConvertFrom(int.CreateChecked, value, out result);

        /// <summary>
        /// Examples of the three paths: saturating maps 3e10 to int.MaxValue, truncating maps 3.9
        /// to 3, and checked throws OverflowException when the value is out of range.
        /// </summary>
        static bool INumberBase<LocalizedInt>.TryConvertFromSaturating<TOther>(TOther value, out LocalizedInt result) => TryConvertFrom(int.CreateSaturating, value, out result);

        static bool INumberBase<LocalizedInt>.TryConvertFromTruncating<TOther>(TOther value, out LocalizedInt result) => TryConvertFrom(int.CreateTruncating, value, out result);

        static bool INumberBase<LocalizedInt>.TryConvertToChecked<TOther>(LocalizedInt value, out TOther result) => TryConvertTo(TOther.CreateChecked, value, out result);

        static bool INumberBase<LocalizedInt>.TryConvertToSaturating<TOther>(LocalizedInt value, out TOther result) => TryConvertTo(TOther.CreateSaturating, value, out result);

        static bool INumberBase<LocalizedInt>.TryConvertToTruncating<TOther>(LocalizedInt value, out TOther result) => TryConvertTo(TOther.CreateTruncating, value, out result);

        /// <summary>
        /// Returns true in every case, so this type never reports a conversion as unsupported; a
        /// failure can only surface as an exception from create.
        /// </summary>
        private static bool TryConvertFrom<TOther>(Func<TOther, int> create, TOther value, out LocalizedInt result) where TOther : INumberBase<TOther>
        {
            result = new LocalizedInt(create(value), null);
            return true;
        }

        private static bool TryConvertTo<TOther>(Func<int, TOther> create, LocalizedInt value, out TOther result) where TOther : INumberBase<TOther>
        {
            result = create(value.Value);
            return true;
        }
    }
}
