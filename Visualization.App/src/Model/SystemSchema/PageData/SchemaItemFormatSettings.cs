using Visualization.App.Model.TrendSystem.Config.Util;

using System;
using System.Globalization;
using System.Text;

namespace Visualization.App.Model.SystemSchema.PageData
{
    /// <summary>
    /// Defines the basic format settings of a schema item.
    /// </summary>
    internal class SchemaItemFormatSettings : ICloneable
    {
        /// <summary>
        /// Threshold changes smaller than this are ignored. For example, 20.0 to 20.0000005 keeps
        /// 20.0 and raises no event.
        /// </summary>
        private const double THRESHOLD_COMPARISON_TOLERANCE = 1e-06;

        /// <summary>
        /// The color, used for the font. The default value is #222222.
        /// </summary>
        public const string DEFAULT_FONT_COLOR_HEX = "#222222";

        /// <summary>
        /// Raised when any of the format settings changed.
        /// </summary>
        public event Action? OnFormatSettingChanged;
        
        /// <summary>
        /// The kind of these format settings.
        /// </summary>
        public FormatSettingsKind FormatSettingsKind { get; }

        /// <summary>
        /// Whether these format settings are enabled.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// The color as hex string.
        /// </summary>
        public string ColorHex { get; private set; }

        /// <summary>
        /// Whether flashing is enabled.
        /// </summary>
        public bool IsFlashingEnabled { get; private set; }
        
        /// <summary>
        /// The threshold of these format settings.
        /// </summary>
        public double Threshold { get; private set; }

        /// <summary>
        /// Uses the default color, a threshold of 0 and no flashing. Only the Default kind starts
        /// enabled.
        /// </summary>
        public SchemaItemFormatSettings(FormatSettingsKind formatSettingsKind)
        {
            FormatSettingsKind = formatSettingsKind;
            this.ColorHex = DEFAULT_FONT_COLOR_HEX;
            if (formatSettingsKind is FormatSettingsKind.Default)
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Throws ArgumentException for an empty or invalid color. Default settings are always
        /// enabled, whatever isEnabled says.
        /// </summary>
        public SchemaItemFormatSettings(FormatSettingsKind formatSettingsKind, bool isEnabled, string colorHex, bool isFlashing, double threshold)
        {
            FormatSettingsKind = formatSettingsKind;
            Threshold = threshold;

            IsEnabled = isEnabled;
            // The color is stored normalized. For example, "#ff00aa" becomes "#FF00AA".
            this.ColorHex = EnsureColorHexString(colorHex);

            IsFlashingEnabled = isFlashing;
            if (formatSettingsKind is FormatSettingsKind.Default)
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Enables or disables these format settings. Default format settings cannot be disabled.
        /// </summary>
        public void Enable(bool enable)
        {
            // The early return comes before the Default check, so Enable(true) on Default settings
            // never throws.
            if (IsEnabled == enable)
            {
                return;
            }

            if (!enable && FormatSettingsKind is FormatSettingsKind.Default)
            {
                throw new InvalidOperationException("Default format settings cannot be disabled!");
            }

            IsEnabled = enable;
            OnFormatSettingChanged?.Invoke();
        }

        /// <summary>
        /// Enables or disables flashing.
        /// </summary>
        public void EnableFlashing(bool enable)
        {
            if (IsFlashingEnabled == enable)
            {
                return;
            }

            IsFlashingEnabled = enable;
            OnFormatSettingChanged?.Invoke();
        }

        /// <summary>
        /// Sets the color from the given hex string.
        /// </summary>
        public void SetColor(string colorHex)
        {
            // Normalizing before the comparison means "#abcdef" and "#ABCDEF" count as equal and
            // raise no event. An invalid color throws before any state changes.
            colorHex = EnsureColorHexString(colorHex);
            if (this.ColorHex == colorHex)
            {
                return;
            }

            this.ColorHex = colorHex;
            OnFormatSettingChanged?.Invoke();
        }

        /// <summary>
        /// Sets the threshold.
        /// </summary>
        public void SetThreshold(double threshold)
        {
            if (Math.Abs(Threshold - threshold) < THRESHOLD_COMPARISON_TOLERANCE)
            {
                return;
            }

            Threshold = threshold;
            OnFormatSettingChanged?.Invoke();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            var s = new StringBuilder();
            s.Append(nameof(SchemaItemFormatSettings)).AppendLine(" { ");
            s.Append(nameof(FormatSettingsKind)).Append('=').AppendLine(FormatSettingsKind.ToString());
            s.Append(nameof(Threshold)).Append('=').AppendLine(Threshold.ToString(CultureInfo.InvariantCulture));
            s.Append(nameof(IsEnabled)).Append('=').AppendLine(IsEnabled.ToString());
            s.Append(nameof(IsFlashingEnabled)).Append('=').AppendLine(IsFlashingEnabled.ToString());
            s.Append(nameof(ColorHex)).Append('=').Append(ColorHex ?? string.Empty);
            s.AppendLine(" }");

            return s.ToString();
        }

        /// <summary>
        /// Ensures that the provided hex string is not null and is valid.
        /// </summary>
        /// <param name="hexString">The hexString to check if it is valid and not null.</param>
        /// <returns>The trimmed hex string in upper case.</returns>
        private static string EnsureColorHexString(string hexString)
        {
            // Throws ArgumentException, never returning null, so ColorHex is always a valid hex
            // string.
            if (string.IsNullOrWhiteSpace(hexString))
            {
                throw new ArgumentException("The provided color hex string was null or empty!", nameof(hexString));
            }

            if (!GraphColorUtil.IsHexColorString(hexString))
            {
                throw new ArgumentException("The provided value does not match a color hex string!", nameof(hexString));
            }

            return hexString.Trim().ToUpperInvariant();
        }

        /// <inheritdoc/>
        public object Clone()
        {
            // Goes through the full constructor, so the color is validated again. Event
            // subscribers are not copied.
            return new SchemaItemFormatSettings(FormatSettingsKind, IsEnabled, ColorHex, IsFlashingEnabled, Threshold);
        }
    }
}
