/*
 * Represents a four-part version with an optional release date, where -1 in Minor, Build or
 * Revision marks a missing part. Parse normalises several device text styles into dot-separated
 * numbers plus an optional date. The ToString overloads render the version back in a default,
 * LTC3200, SPS4000 or LTC5000 style; the controller-type overload only picks the style. Ordering
 * compares the four numbers, while equality also compares the release date. Parse returns null on
 * any failure and logs a warning for unexpected exceptions.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Common;
using Logging;

namespace Communication.Common.Data;

public class Version : IComparable<Version>, IEquatable<Version>
{
    public int Major { get; }

    public int Minor { get; }

    public int Build { get; }

    public int Revision { get; }

    public DateTime? ReleaseDate { get; }

    /// <summary>
    /// Version without any values.
    /// Marks device as unknown.
    /// Don't reduce Readonly access modifier!
    /// </summary>
    public static readonly Version ZeroVersion = new Version(0, 0, 0, 0);

    public Version(System.Version sysVersion)
    {
        if (sysVersion == null) throw new ArgumentNullException(nameof(sysVersion));
        Major = sysVersion.Major;
        Minor = sysVersion.Minor;
        Build = sysVersion.Build;
        // System.Version reports -1 for unset Build and Revision, which matches this class's
        // missing-part convention. ReleaseDate stays null.
        Revision = sysVersion.Revision;
    }

    public Version(int major, int minor = -1, int build = -1, int revision = -1)
    {
        Major = major;
        Minor = minor;
        Build = build;
        Revision = revision;
    }

    public Version(int major, int minor, int build, int revision, DateTime? releaseDate)
    {
        Major = major;
        Minor = minor;
        Build = build;
        Revision = revision;
        ReleaseDate = releaseDate;
    }

    public string ToString(CultureInfo cultureInfo, BoilerControllerType? controllerType, bool includeDateIfPossible = true)
    {
        // Null or any other controller type falls back to the default format.
        Format format = controllerType switch
                        {
                            BoilerControllerType.Ltc3200 => Format.Ltc3200,
                            BoilerControllerType.Sps4000 => Format.Sps4000,
                            BoilerControllerType.Ltc5000 => Format.Ltc5000,
                            _ => Format.Default
                        };

        return ToString(cultureInfo, format, includeDateIfPossible);
    }

    public string ToString(CultureInfo cultureInfo, Format format = Format.Default, bool includeDateIfPossible = true)
    {
        string versionString = format switch
                               {
                                   Format.Ltc3200 => GetLegacyVersionString(),
                                   Format.Sps4000 => $"V{GetDefaultVersionString(maxFields: 3)}",
                                   Format.Ltc5000 => $"v{GetDefaultVersionString(maxFields: 4)}",
                                   _ => GetDefaultVersionString()
                               };

        if (includeDateIfPossible && ReleaseDate != null)
        {
            // The "d" specifier uses the given culture's short date pattern, so the same date
            // renders differently per culture.
            return $"{versionString} ({ReleaseDate.Value.ToString("d", cultureInfo)})";
        }

        return versionString;
    }

    private string GetLegacyVersionString()
    {
        // Negative parts are clamped to 0 and padded to two digits. For example, Version(1, 2)
        // renders as "V01.02 B00.00", and Version(1, 2, 3, 4) as "V01.02 B03.04".
        int major = Major < 0 ? 0 : Major;
        int minor = Minor < 0 ? 0 : Minor;
        int build = Build < 0 ? 0 : Build;
        int revision = Revision < 0 ? 0 : Revision;

        return $"V{major:D2}.{minor:D2} B{build:D2}.{revision:D2}";
    }

    private string GetDefaultVersionString(int maxFields = 4)
    {
        if (Minor < 0 || maxFields == 1)
        {
            return $"{Major}";
        }

        if (Build < 0 || maxFields == 2)
        {
            return $"{Major}.{Minor}";
        }

        if (Revision < 0 || maxFields == 3)
        {
            return $"{Major}.{Minor}.{Build}";
        }

        return $"{Major}.{Minor}.{Build}.{Revision}";
    }

    public static Version Parse(string versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString))
        {
            return null;
        }

        try
        {
            // Remove all whitespaces
            versionString = versionString.Replace(oldValue: " ", newValue: "", StringComparison.InvariantCultureIgnoreCase);

            // Remove V from SPS Version text
            versionString = versionString.Replace(oldValue: "V", newValue: "", StringComparison.InvariantCultureIgnoreCase);

            // Aux3200 Version has no comma before the B
            versionString = versionString.Replace(oldValue: ",B", newValue: ".", StringComparison.InvariantCultureIgnoreCase);

            versionString = versionString.Replace(oldValue: "B", newValue: ".", StringComparison.InvariantCultureIgnoreCase);
            // Split version and date
            versionString = versionString.Replace(oldValue: "(", newValue: ",", StringComparison.InvariantCultureIgnoreCase);
            versionString = versionString.Replace(oldValue: ")", newValue: "", StringComparison.InvariantCultureIgnoreCase);
            // Only the first two comma pieces are used, as version and date. Input that leaves no
            // pieces, such as "()", throws on the next line and ends in the catch, returning null.
            string[] versionStrings = versionString.Split(separator: ',', StringSplitOptions.RemoveEmptyEntries);

            versionString = versionStrings[0];

            string vrsndateString = versionStrings.Length > 1 ? versionStrings[1] : null;

            // Parts beyond the fourth are ignored. Parts not present keep -1.
            string[] versionParts = versionString.Split(separator: '.', StringSplitOptions.RemoveEmptyEntries);
            if (versionParts.Length == 0)
            {
                return null;
            }

            int major = -1;
            int minor = -1;
            int build = -1;
            int revision = -1;

            // 1st part is required
            if (!int.TryParse(versionParts[0], out major))
            {
                return null;
            }

            // Parse other parts if available
            if (versionParts.Length > 1 && !int.TryParse(versionParts[1], out minor))
            {
                return null;
            }

            if (versionParts.Length > 2 && !int.TryParse(versionParts[2], out build))
            {
                return null;
            }

            if (versionParts.Length > 3 && !int.TryParse(versionParts[3], out revision))
            {
                return null;
            }

            // An unreadable date does not reject the version; the result simply has no release
            // date.
            DateTime? releaseDate = TryParseVersionDate(vrsndateString);
            
            return releaseDate != null
                       ? new Version(major, minor, build, revision, releaseDate: releaseDate.Value)
                       : new Version(major, minor, build, revision);
        }
        catch (Exception ex)
        {
            Logger.Default().Warn($"Failed to parse version string '{versionString}'", ex);
        }

        return null;
    }

    private static DateTime? TryParseVersionDate(string dateString)
    {
        if (string.IsNullOrWhiteSpace(dateString))
        {
            return null;
        }

        // date formatted with DD-MM-YYYY
        if (TryParseExactInvariant(dateString, format: "dd-MM-yyyy", out DateTime date1))
        {
            return date1;
        }

        // date formatted with DD.MM.YYYY
        if (TryParseExactInvariant(dateString, format: "dd.MM.yyyy", out DateTime date2))
        {
            return date2;
        }

        // date formatted with DD/MM/YYYY
        if (TryParseExactInvariant(dateString, format: "dd/MM/yyyy", out DateTime date3))
        {
            return date3;
        }

        // let .net try to parse the date
        if (DateTime.TryParse(dateString, out DateTime date4))
        {
            return date4;
        }

        return null;
    }

    /// <summary>
    /// Returns version as Default string: [Major].[Minor].[Build].[Revision] (Date) <br />
    /// E.g.: "23.07.01.02 (30.11.2021)"<br />
    /// </summary>
    public override string ToString()
    {
        // Uses the current UI culture and includes the release date when one is present.
        return ToString(CultureInfo.CurrentUICulture, format: Format.Default);
    }

    public int CompareTo(Version other)
    {
        // Any instance sorts after null.
        if (other == null)
        {
            return 1;
        }

        // Parts compare in order from Major down to Revision, and the first difference decides. A
        // missing part (-1) sorts below 0, so Version(1) is less than Version(1, 0). ReleaseDate
        // is not compared, so two versions that differ only in date return 0 here, yet Equals
        // treats them as different.
        if (Major < other.Major)
        {
            return -1;
        }

        if (Major > other.Major)
        {
            return 1;
        }

        if (Minor < other.Minor)
        {
            return -1;
        }

        if (Minor > other.Minor)
        {
            return 1;
        }

        if (Build < other.Build)
        {
            return -1;
        }

        if (Build > other.Build)
        {
            return 1;
        }

        if (Revision < other.Revision)
        {
            return -1;
        }

        if (Revision > other.Revision)
        {
            return 1;
        }

        return 0;
    }

    public bool Equals(Version other)
    {
        if (other is null)
            return false;

        if (ReferenceEquals(this, other))
            return true;

        return Major == other.Major &&
               Minor == other.Minor &&
               Build == other.Build &&
               Revision == other.Revision &&
               ReleaseDate == other.ReleaseDate;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(this, obj))
            return true;

        // The exact type check means an instance of a derived type never equals a plain Version
        // through this overload.
        if (obj is null || obj.GetType() != typeof(Version))
            return false;

        return Equals((Version)obj);
    }

    public override int GetHashCode()
    {
        // ReleaseDate is left out of the hash. Versions that differ only by date share a hash,
        // which still agrees with Equals.
        return HashCode.Combine(Major, Minor, Build, Revision);
    }

    #region operators

    public static bool operator ==(Version left, Version right)
    {
        if (left is null)
            return right is null;

        return left.Equals(right);
    }

    public static bool operator !=(Version left, Version right)
    {
        return !(left == right);
    }

    public static bool operator <(Version left, Version right)
    {
        // For null, the operators treat null as the smallest value. For example, null < v is true,
        // null <= anything is true, and null > anything is false.
        return left is null ? right is not null : left.CompareTo(right) < 0;
    }

    public static bool operator <=(Version left, Version right)
    {
        return left is null || left.CompareTo(right) <= 0;
    }

    public static bool operator >(Version left, Version right)
    {
        return left is not null && left.CompareTo(right) > 0;
    }

    public static bool operator >=(Version left, Version right)
    {
        return left is null ? right is null : left.CompareTo(right) >= 0;
    }

    #endregion

    #region Helper methods

    /// <summary>
    /// Uses the invariant culture with no styles, so the input must match the format exactly, with
    /// no surrounding whitespace.
    /// </summary>
    internal static bool TryParseExactInvariant(string input, string format, out DateTime result)
    {
        return DateTime.TryParseExact(input, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
    }

    #endregion

    /// <summary>
    /// Version format to differentiate how to export the version to a string value
    /// </summary>
    public enum Format
    {
        /// <summary>
        /// Default version string.<br />
        /// See <see cref="ToString()" /><br />
        /// E.g.: [Major].[Minor].[Build].[Revision] (Date)
        /// </summary>
        Default,

        /// <summary>
        /// Version string for LTC3200 Auxiliary devices<br />
        /// E.g.: V[Major].[Minor] B[Build].[Revision] (Date)
        /// </summary>
        Ltc3200,

        /// <summary>
        /// Version string for SPS4000 devices<br />
        /// E.g.: V[Major].[Minor].[Build] (Date) (Date seldom present)
        /// </summary>
        Sps4000,

        /// <summary>
        /// Version string for LTC5000 devices<br />
        /// E.g.: v[Major].[Minor].[Build].[Revision] (Date)
        /// </summary>
        Ltc5000
    }
}
