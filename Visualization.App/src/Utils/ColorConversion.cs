using System.Drawing;
using Color = System.Windows.Media.Color;

namespace Visualization.App.Utils
{
    public static class ColorConversion
    {
        /// <summary>
        /// Converts a System.Drawing Color to a System.Windows.Media Color
        /// </summary>
        /// <param name="color">The color to convert</param>
        /// <returns>The resulting WPF color</returns>
        public static Color ToSWMColor(this System.Drawing.Color color)
        {
            // The channels are copied one to one, so alpha is preserved.
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Converts a System.Windows.Media Color to a System.Drawing Color
        /// </summary>
        /// <param name="color">The color to convert</param>
        /// <returns>The resulting Forms Color</returns>
        public static System.Drawing.Color ToSDColor(this System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Creates a WPF System.Windows.Media.Color from the hexadecimal representation.
        /// </summary>
        /// <remarks>
        /// From https://msdn.microsoft.com/en-us/library/system.drawing.colortranslator.fromhtml(v=vs.110).aspx:
        /// "Supported web address formats include #RGB, #RRGGBB, rgb(r,g,b), rgb(r%, g%, b%), and standard HTML color names."
        /// </remarks>
        /// <returns>A WPF System.Windows.Media.Color.</returns>
        public static Color SWMColorFromHtml(string hex)
        {
            // The hex forms give full alpha. For example, "#F00" yields opaque red. Named HTML
            // colours are accepted as well.
            var color = ColorTranslator.FromHtml(hex);
            
            return color.ToSWMColor();
        }


        /// <summary>
        /// Converts a WPF System.Windows.Media.Color color to the hexadecimal representation.
        /// </summary>
        /// <returns>A string object containing color information, for example "#FFFFFF".</returns>
        public static string ToHexString(this System.Windows.Media.Color color)
        {
            // ToHtml omits alpha, so #80FF0000 becomes "#FF0000". The colour comes from FromArgb,
            // so the result is hex rather than a colour name.
            return ColorTranslator.ToHtml(color.ToSDColor());
        }
    }
}
