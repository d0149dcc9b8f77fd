/*
 * Looks up a localized string for a WPF multi-binding whose first value is a text id and whose
 * second value is a cache key. The lookup goes to the language manager held in the default
 * SimpleIoc container. Any missing or unusable input yields an empty string, and converting back
 * is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Plugin;
using Logging;
using Visualization.App.Model.Common.Localization;
namespace Visualization.App.View.Helper.ValueConverters
{
    [ContentProperty("Converter")]
    public class LocalizeCacheConverter : IMultiValueConverter
    {
        private const int TEXT_ID_POS = 0;
        private const int CACHE_KEY_POS = 1;
        /// <summary>
        /// Resolved once, when the type is initialized, so ILanguageManager must already be
        /// registered with the default SimpleIoc container by then.
        /// </summary>
        private static readonly ILanguageManager LANGUAGE_MANAGER = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<ILanguageManager>();
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) 
            {
                return string.Empty;
            }            
            if (value.Length < 2) 
            {
                return string.Empty;
            }
            ITextId? textId = value[TEXT_ID_POS] as ITextId;
            object cacheKeyObj = value[CACHE_KEY_POS];
            // Any value that is not a CacheKey becomes default, which the checks below treat as a
            // missing key.
            CacheKey cacheKey = cacheKeyObj is CacheKey key ? key : default;
            if (textId != default && cacheKey != default)
            {
                return LANGUAGE_MANAGER.GetString(textId, cacheKey);
            }
            else if (textId == default && cacheKey != default)
            {
                // Fallback for bindings that pass the text id as a plain string: it is wrapped in
                // a TextId and looked up as usual, with a warning logged.
                string? textIdString = value[TEXT_ID_POS] as string;
                if (textIdString != null)
                {
                    Logger.Default().Warn("The localized text cache converter seems to be incorrectly used. Received a string instead of TextId.");
                    textId = new TextId(textIdString);
                    return LANGUAGE_MANAGER.GetString(textId, cacheKey);
                }
            }
            // Also reached when a text id is present but the cache key is missing.
            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("ConvertBack");
        }
    }
}
