using System.Globalization;
using System.Text.RegularExpressions;
using Communication.Common.Values;

namespace Visualization.App.Model.TrendSystem.Config.Util
{
    /// <summary>
    /// Colours of trend lines and schema items as "#RRGGBB" strings.
    /// </summary>
    internal static class GraphColorUtil
    {
        /// <summary>
        /// Distinct line colours, handed out by colour index in this order and then repeated.
        /// </summary>
        private static readonly string[] LINE_COLORS =
        {
            "#1F77B4", "#FF7F0E", "#2CA02C", "#D62728", "#9467BD", "#8C564B", "#E377C2", "#7F7F7F",
            "#BCBD22", "#17BECF", "#393B79", "#AD494A", "#637939", "#8C6D31", "#7B4173", "#3182BD",
        };

        private static readonly Regex HEX_COLOR_REGEX = new Regex(
            "^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled);

        /// <summary>
        /// The colour the value's own trend configuration names (0xRRGGBB), else the palette colour
        /// of the index.
        /// </summary>
        public static string GetColorString(TrendlineConfig config, int fallbackColorIndex)
        {
            if (config?.ColorHex is int rgb)
            {
                return "#" + (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);
            }

            var index = fallbackColorIndex % LINE_COLORS.Length;
            return LINE_COLORS[index < 0 ? index + LINE_COLORS.Length : index];
        }

        /// <summary>
        /// True for "#RGB", "#RRGGBB" and "#AARRGGBB" (surrounding white space is allowed).
        /// </summary>
        public static bool IsHexColorString(string value)
        {
            return value != null && HEX_COLOR_REGEX.IsMatch(value.Trim());
        }
    }
}
