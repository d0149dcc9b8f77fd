/*
 * Extends the language file handling and resolving contracts with culture and region access,
 * string lookup by resource key and a LanguageChanged notification.
 */
using System;
using System.Globalization;
using Communication;
using Communication.Plugin;

namespace Visualization.App.Model.Common.Localization;

public interface ILanguageManager : ILanguageFileHandler, ILanguageFileResolver {
    event EventHandler LanguageChanged;

    RegionInfo GetRegionInfo();
    CultureInfo GetCulture();
    void SetCulture(CultureInfo cultureInfo);
    string GetString(string resourceKey);
}
