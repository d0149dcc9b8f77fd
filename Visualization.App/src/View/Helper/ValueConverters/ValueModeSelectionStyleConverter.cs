/*
 * Maps a ValueModeSelectionStyle value to one of three toggle-button styles, found by resource key
 * in the application resources. Each style is looked up on first use through a Lazy field and then
 * reused. Null, an unknown enum value or a value of another type falls back to the
 * manual/automatic style, and a value of another type is also logged as a warning. ConvertBack
 * returns Binding.DoNothing, so the target never writes back to the source.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

using Logging;

using Visualization.App.ViewModel.Dialog.Parameter;

namespace Visualization.App.View.Helper.ValueConverters
{
    [ValueConversion(typeof(ValueModeSelectionStyle), typeof(Style))]
    internal sealed class ValueModeSelectionStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ValueModeSelectionStyle selectionStyle)
            {
                var style = selectionStyle switch
                {
                    ValueModeSelectionStyle.ManualAutomatic => _manualAutomaticStyle.Value,
                    ValueModeSelectionStyle.DirectionalAutomatic => _directionalAutomaticStyle.Value,
                    ValueModeSelectionStyle.DirectionalAutomaticManual => _directionalAutomaticManualStyle.Value,
                    _ => _manualAutomaticStyle.Value
                };
                return style;
            }

            if (value is not null)
            {
                Logger.Default().Warn($"[{nameof(ValueModeSelectionStyleConverter)}] Unexpected value of type '{value.GetType().Name}'");
            }
            return _manualAutomaticStyle.Value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        /// <summary>
        /// TryFindResource gives null for a missing key and the cast gives null for a non-Style
        /// resource, so Convert can return null; Application.Current must exist when a style is
        /// first read.
        /// </summary>
        private readonly Lazy<Style> _manualAutomaticStyle = new(() => Application.Current.TryFindResource("ManualAutomaticModeToggleButtonStyle") as Style);
        private readonly Lazy<Style> _directionalAutomaticStyle = new(() => Application.Current.TryFindResource("DirectionalAutomaticModeToggleButtonStyle") as Style);
        private readonly Lazy<Style> _directionalAutomaticManualStyle = new(() => Application.Current.TryFindResource("DirectionalAutomaticManualEditModeToggleButtonStyle") as Style);
    }
}
