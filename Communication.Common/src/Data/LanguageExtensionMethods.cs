/*
 * Converts between the Language enum, upper-case two-letter language codes and CultureInfo
 * objects. ToLanguage and the Language overload of GetCultureInfoByCultureCode both substitute
 * English for Language.Default. The Language overload builds its code with ToLanguageCode and
 * hands off to the string overload, which searches the cultures known to the runtime.
 */
using Logging;
using System;
using System.Globalization;
using System.Linq;

namespace Communication.Common.Data
{
    public static class LanguageExtensionMethods
    {
        /// <summary>
        /// Any enum value without a case, including Default, returns the literal "default", which
        /// matches no two-letter language name when passed to the string overload of
        /// GetCultureInfoByCultureCode.
        /// </summary>
        public static string ToLanguageCode(this Language language)
        {
            switch (language)
            {
                case Language.German: return "DE";
                case Language.English: return "EN";
                case Language.French: return "FR";
                case Language.Italian: return "IT";
                case Language.Slovenian: return "SL";
                case Language.Czech: return "CS";
                case Language.Polish: return "PL";
                case Language.Swedish: return "SV";
                case Language.Spanish: return "ES";
                case Language.Hungarian: return "HU";
                case Language.Finnish: return "FI";
                case Language.Danish: return "DA";
                case Language.Dutch: return "NL";
                case Language.Russian: return "RU";
                case Language.Serbian: return "SR";
                case Language.Croatian: return "HR";
                case Language.Slovak: return "SK";
                default: return "default";
            }
        }

        public static Language ToLanguage(this CultureInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Only the language part of the culture is used, upper-cased, so de-AT and de-DE both
            // map to German.
            var language =
                info.TwoLetterISOLanguageName.ToUpperInvariant() switch
                {
                    "DE" => Language.German,
                    "EN" => Language.English,
                    "FR" => Language.French,
                    "IT" => Language.Italian,
                    "SL" => Language.Slovenian,
                    "CS" => Language.Czech,
                    "PL" => Language.Polish,
                    "SV" => Language.Swedish,
                    "ES" => Language.Spanish,
                    "HU" => Language.Hungarian,
                    "FI" => Language.Finnish,
                    "DA" => Language.Danish,
                    "NL" => Language.Dutch,
                    "RU" => Language.Russian,
                    "SR" => Language.Serbian,
                    "HR" => Language.Croatian,
                    "SK" => Language.Slovak,
                    _ => Language.Default,
                };
            // Unmapped cultures are logged and resolved to English, so this method never returns
            // Language.Default to its callers.
            if (language == Language.Default)
            {
                Logger.Default().Warn("Language mapping not implemented for this culture info! Using english as fallback");
                return Language.English;
            }
            return language;
        }

        public static CultureInfo GetCultureInfoByCultureCode(Language language)
        {
            // Default is replaced by English before conversion, so the string lookup gets "EN"
            // rather than "default".
            if(language == Language.Default)
            {
                language = Language.English;
            }
                return GetCultureInfoByCultureCode(ToLanguageCode(language));
        }

        /// <param name="code">Culture code e.g. "EN","DE","FR"</param>
        public static CultureInfo GetCultureInfoByCultureCode(string code)
        {
            // A null code, like an unmatched one below, falls back to the installed UI culture
            // instead of throwing.
            if(code == null)
            {
                return CultureInfo.InstalledUICulture;
            }
            var currentConfiguredCultureCode = code.ToUpperInvariant();
            // Takes the first specific or installed Win32 culture whose language matches, so "EN"
            // yields whichever English culture the enumeration lists first.
            var cultureInfo = CultureInfo
                .GetCultures(CultureTypes.SpecificCultures | CultureTypes.InstalledWin32Cultures)
                .FirstOrDefault(ci => ci.TwoLetterISOLanguageName.ToUpperInvariant() == currentConfiguredCultureCode);
            if(cultureInfo == null)
            {
                return CultureInfo.InstalledUICulture;
            }
            
            // When the code names the machine's own UI language, the installed culture is returned
            // to keep its region. On a de-AT system, "DE" gives de-AT rather than the first German
            // culture found.
            if(cultureInfo.TwoLetterISOLanguageName.Equals(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            {
                return CultureInfo.InstalledUICulture;
            }
            
            return cultureInfo;
        }
    }
}
