using System.Globalization;

namespace Common.Settings;

/// <summary>
/// The user interface language, stored as a two-letter code.
/// </summary>
public interface ICultureSettings
{
    string UiCultureCode { get; set; }

    CultureInfo UiCulture { get; }
}
