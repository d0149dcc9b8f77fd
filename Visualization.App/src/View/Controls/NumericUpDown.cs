using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Visualization.App.View.Controls;

/// <summary>
/// Represents a control which allows to enter a numerical value with up/down buttons.
/// </summary>
[TemplatePart(Name = "PART_InputTextBox", Type = typeof(TextBox))]
[TemplatePart(Name = "PART_CaretUp", Type = typeof(RepeatButton))]
[TemplatePart(Name = "PART_CaretDown", Type = typeof(RepeatButton))]
public class NumericUpDown : AbstractNumericUpDown<double>
{
    /// <summary>
    /// Serves as the registered default and as the fallback in CoerceDecimalsToShow.
    /// </summary>
    private const int DEFAULT_DECIMALS = 1;

    #region Constructor

    static NumericUpDown()
    {
        // Registered in the static constructor because the base declares DecimalsToShow abstract
        // and holds no property for it.
        DecimalsToShowProperty = DependencyProperty.Register(nameof(DecimalsToShow),
        typeof(int),
        typeof(NumericUpDown),
        new PropertyMetadata(DEFAULT_DECIMALS, OnDecimalsToShowChanged, CoerceDecimalsToShow));
            // Points the default style lookup at this type, so a style keyed by NumericUpDown is
            // applied rather than one keyed by the base.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the amount of decimals to show.
        /// </summary>
        public override int DecimalsToShow
        {
            get => (int)GetValue(DecimalsToShowProperty);
            set => SetValue(DecimalsToShowProperty, value);
        }

        #endregion

        #region DependencyProperties

        /// <summary>
        /// The dependency property for the amount of decimals to show.
        /// </summary>
        public static readonly DependencyProperty DecimalsToShowProperty;

        private static void OnDecimalsToShowChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is not NumericUpDown @this)
            {
                return;
            }

            // Since the decimal count influences the textual representation of the control, cause an update here.
            @this.InvalidateProperty(ValueProperty);
        }

        /// <summary>
        /// Clamps the value to the range 0 to 28, so -2 becomes 0 and 40 becomes 28. A value that
        /// is not an int falls back to DEFAULT_DECIMALS.
        /// </summary>
        private static object CoerceDecimalsToShow(DependencyObject element, object baseValue)
        {
            const int minDecimals = 0;
            const int maxDecimals = 28;

            if (baseValue is not int baseDecimals)
            {
                return DEFAULT_DECIMALS;
            }

            // Clamp value to allowed range.
            if (baseDecimals < minDecimals)
            {
                baseDecimals = minDecimals;
            }
            else if (baseDecimals > maxDecimals)
            {
                baseDecimals = maxDecimals;
            }

            return baseDecimals;
        }

        #endregion
    }
