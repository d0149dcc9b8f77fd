using System;
using System.Globalization;
using System.Windows.Data;
using Visualization.App.Model.SystemSchema.PageData;
namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// Converts <see cref="FontSize"/> into <see cref="double"/> value.
    /// De-converts <see cref="double"/> type values into <see cref="FontSize"/>.
    /// </summary>
    internal class SchemaFontSizeConverter : IValueConverter
    {
        private const double DEFAULT_FONT_SIZE = 14;
        private const double SMALL_FONT_SIZE = 12.5;
        private const double EXTRA_SMALL_FONT_SIZE = 11;
        private const double LARGE_FONT_SIZE = 16;
        private const double EXTRA_LARGE_FONT_SIZE = 18.5;
        private const double SECONDARY_DEFAULT_FONT_SIZE = 13;
        private const double SECONDARY_SMALL_FONT_SIZE = 12;
        private const double SECONDARY_EXTRA_SMALL_FONT_SIZE = 11;
        private const double SECONDARY_LARGE_FONT_SIZE = 14.5;
        private const double SECONDARY_EXTRA_LARGE_FONT_SIZE = 16;

        /// <summary>
        /// Converts the font size enum to specific double value.
        /// </summary>
        /// <param name="value">The font size enum value.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">An optional parameter, if parameter equals to "secondary" different palette is used for font size conversion.</param>        
        /// <param name="culture">Not used.</param>
        /// <returns>The font size as <see cref="double"/>.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a FontSize gets the primary default of 14, even with the
            // "secondary" parameter.
            if (value is not FontSize enumValue)
            {
                return DEFAULT_FONT_SIZE;
            }
            string? parameterStr = parameter as string;
            // The match is exact and case-sensitive, so "Secondary" uses the primary sizes.
            if (parameterStr != null && parameterStr == "secondary")
            {
                return enumValue switch
                {
                    FontSize.Default => SECONDARY_DEFAULT_FONT_SIZE,
                    FontSize.Small => SECONDARY_SMALL_FONT_SIZE,
                    FontSize.ExtraSmall => SECONDARY_EXTRA_SMALL_FONT_SIZE,
                    FontSize.Large => SECONDARY_LARGE_FONT_SIZE,
                    FontSize.ExtraLarge => SECONDARY_EXTRA_LARGE_FONT_SIZE,
                    _ => SECONDARY_DEFAULT_FONT_SIZE,
                };
            }
            return enumValue switch
            {
                FontSize.Default => DEFAULT_FONT_SIZE,
                FontSize.Small => SMALL_FONT_SIZE,
                FontSize.ExtraSmall => EXTRA_SMALL_FONT_SIZE,
                FontSize.Large => LARGE_FONT_SIZE,
                FontSize.ExtraLarge => EXTRA_LARGE_FONT_SIZE,
                _ => DEFAULT_FONT_SIZE,
            };
        }

        /// <summary>
        /// Converts back the <see cref="double"/> into <see cref="FontSize"/>.
        /// </summary>
        /// <param name="value">The <see cref="double"/> value to convert back.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>    
        /// <param name="culture">Not used.</param>
        /// <returns>The <see cref="FontSize"/></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not double doubleValue)
            {
                return FontSize.Default;
            }
            // Only the primary sizes are matched, by exact double equality. Secondary sizes map by
            // coincidence or fall to Default: 16 becomes Large, 11 becomes ExtraSmall, and 13
            // becomes Default.
            return doubleValue switch
            {
                DEFAULT_FONT_SIZE => FontSize.Default,
                SMALL_FONT_SIZE => FontSize.Small,
                EXTRA_SMALL_FONT_SIZE => FontSize.ExtraSmall,
                LARGE_FONT_SIZE => FontSize.Large,
                EXTRA_LARGE_FONT_SIZE => FontSize.ExtraLarge,
                _ => FontSize.Default,
            };
        }
    }
}
