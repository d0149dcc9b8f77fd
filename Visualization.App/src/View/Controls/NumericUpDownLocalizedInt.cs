/*
 * Provides an integer up/down control whose value can also carry a display text. Typed input is
 * parsed as a number by the base class first, and otherwise matched case-insensitively against the
 * Text of the AllowedTextValues entries. After each step up or down, and whenever the list is
 * replaced, the current integer is looked up in the list so that a matching entry (with its text)
 * replaces the plain value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Visualization.App.View.Helper.Data;

namespace Visualization.App.View.Controls
{
    [TemplatePart(Name = "PART_InputTextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_CaretUp", Type = typeof(RepeatButton))]
    [TemplatePart(Name = "PART_CaretDown", Type = typeof(RepeatButton))]
    public class NumericUpDownLocalizedInt : AbstractNumericUpDown<LocalizedInt>
    {
        /// <summary>
        /// Optional list of integer/text pairs; null turns off both text parsing and text matching,
        /// and replacing it re-runs matching on the current value.
        /// </summary>
        public static readonly DependencyProperty AllowedTextValuesProperty = DependencyProperty.Register(
            nameof(AllowedTextValues), typeof(IReadOnlyList<LocalizedInt>), typeof(NumericUpDownLocalizedInt),
            new FrameworkPropertyMetadata(null, OnAllowedTextValuesChanged));

        static NumericUpDownLocalizedInt()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDownLocalizedInt),
                new FrameworkPropertyMetadata(typeof(NumericUpDownLocalizedInt)));
        }

        /// <summary>
        /// Fixed at zero because the values are whole numbers; assignments are ignored.
        /// </summary>
        public override int DecimalsToShow
        {
            get => 0;
            set { }
        }

        public IReadOnlyList<LocalizedInt> AllowedTextValues
        {
            get => (IReadOnlyList<LocalizedInt>)GetValue(AllowedTextValuesProperty);
            set => SetValue(AllowedTextValuesProperty, value);
        }

        private static void OnAllowedTextValuesChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var control = d as NumericUpDownLocalizedInt;
            if (control == null)
            {
                return;
            }

            // The value is rebuilt from its integer alone, so a text taken from the old list
            // cannot remain when the new list has no entry for that number.
            int intValue = control.Value.Value;
            control.Value = new LocalizedInt(intValue, null);
            control.TryMatchAllowedTextValue();
        }

        protected override bool TryParseValueString(string valueString, out LocalizedInt value)
        {
            // Numeric input wins: a string the base parser accepts never reaches the text lookup.
            if (base.TryParseValueString(valueString, out value))
            {
                return true;
            }

            valueString = valueString?.Trim();
            if (string.IsNullOrWhiteSpace(valueString))
            {
                value = default;
                return false;
            }

            IReadOnlyList<LocalizedInt> tmpAllowedValues = AllowedTextValues;
            if (tmpAllowedValues == null)
            {
                value = default;
                return false;
            }

            // The first entry whose Text equals the trimmed input, ignoring case, is returned, so
            // later duplicates are never reached; e.g. " AUTO " matches an entry with Text "auto".
            foreach (LocalizedInt allowedValue in tmpAllowedValues)
            {
                if (!valueString.Equals(allowedValue.Text, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                value = allowedValue;
                return true;
            }

            value = default;
            return false;
        }

        protected override void IncreaseValue()
        {
            base.IncreaseValue();
            TryMatchAllowedTextValue();
        }

        protected override void DecreaseValue()
        {
            base.DecreaseValue();
            TryMatchAllowedTextValue();
        }

        /// <summary>
        /// Replaces Value with the first list entry whose integer equals the current one; when none
        /// matches, Value is left as it was.
        /// </summary>
        private void TryMatchAllowedTextValue()
        {
            IReadOnlyList<LocalizedInt> tmpAllowedValues = AllowedTextValues;
            if (tmpAllowedValues == null)
            {
                return;
            }

            var tmpValueInt = Value.Value;
            for (int i = 0; i < tmpAllowedValues.Count; i++)
            {
                if (tmpAllowedValues[i].Value != tmpValueInt)
                {
                    continue;
                }

                Value = tmpAllowedValues[i];
                return;
            }
        }
    }
}
