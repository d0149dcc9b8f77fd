using System.Globalization;

namespace Communication.Common.Data
{
    /// <summary>
    /// The countries of the world as the region data of .NET knows them.
    /// </summary>
    public static class Countries
    {
        public static IEnumerable<Country> GetCountries()
        {
            return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                              .Select(culture => new RegionInfo(culture.Name))
                              .DistinctBy(region => region.TwoLetterISORegionName)
                              .Select(region => new Country(region.EnglishName));
        }
    }

    /// <summary>
    /// One country; the region data holds its name in English only.
    /// </summary>
    public sealed class Country
    {
        private readonly string _englishName;

        internal Country(string englishName)
        {
            _englishName = englishName;
        }

        /// <summary>
        /// The name in the language where one is known, else the English name.
        /// </summary>
        public string GetLocalizedOrEnglishName(Language language)
        {
            return _englishName;
        }
    }
}
