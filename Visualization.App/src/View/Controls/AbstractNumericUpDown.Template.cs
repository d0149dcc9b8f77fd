using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Visualization.App.View.Controls;

/// <summary>
/// The template half of <see cref="AbstractNumericUpDown{T}"/>: takes the template parts, steps, parses and bounds the
/// value, and writes the value's text into the input box.
/// </summary>
public abstract partial class AbstractNumericUpDown<T>
{
    private bool _isUpdatingValueString;

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _inputTextBox = GetTemplateChild("PART_InputTextBox") as TextBox;
        _caretUp = GetTemplateChild("PART_CaretUp") as RepeatButton;
        _caretDown = GetTemplateChild("PART_CaretDown") as RepeatButton;
        if (_inputTextBox is not null)
        {
            // Added before SetupEvents' handler: text written here is marked handled, so it is not read back into Value
            // (a value shown rounded to DecimalsToShow keeps its full precision).
            _inputTextBox.TextChanged += (_, e) => e.Handled |= _isUpdatingValueString;
        }
        SetupCommands();
        SetupEvents();
        if (_inputTextBox is not null)
        {
            _inputTextBox.GotKeyboardFocus += (_, _) =>
            {
                if (SelectContentOnFocus)
                {
                    _inputTextBox.SelectAll();
                }
            };
            UpdateValueString(Value, true);
        }
    }

    /// <summary>
    /// Raises the value by <see cref="StepWidth"/>, stopping at the upper bound.
    /// </summary>
    protected virtual void IncreaseValue()
    {
        T upper = EnforceBoundaries ? Maximum : T.MaxValue;
        T value = Value;
        Value = value > upper - StepWidth ? upper : value + StepWidth;
    }

    /// <summary>
    /// Lowers the value by <see cref="StepWidth"/>, stopping at the lower bound.
    /// </summary>
    protected virtual void DecreaseValue()
    {
        T lower = EnforceBoundaries ? Minimum : T.MinValue;
        T value = Value;
        Value = value < lower + StepWidth ? lower : value - StepWidth;
    }

    /// <summary>
    /// Parses the text as a number in the current culture.
    /// </summary>
    protected virtual bool TryParseValueString(string valueString, out T value)
    {
        return T.TryParse(valueString?.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Clamps the value into <see cref="Minimum"/>..<see cref="Maximum"/> when <see cref="EnforceBoundaries"/> is set.
    /// </summary>
    private void CoerceValueToBounds(ref T value)
    {
        if (!EnforceBoundaries)
        {
            return;
        }

        if (value > Maximum)
        {
            value = Maximum;
        }
        if (value < Minimum)
        {
            value = Minimum;
        }
    }

    /// <summary>
    /// Coerce callback of <see cref="ValueProperty"/>: bounds the value and shows it in the input box. Runs on every set
    /// and on <see cref="DependencyObject.InvalidateProperty"/>, so a new <see cref="DecimalsToShow"/> reaches the text.
    /// </summary>
    private static object CoerceValue(DependencyObject element, object baseValue)
    {
        var value = (T)baseValue;
        if (element is AbstractNumericUpDown<T> upDown)
        {
            upDown.CoerceValueToBounds(ref value);
            upDown.UpdateValueString(value, false);
        }
        return value;
    }

    /// <summary>
    /// Writes the value with <see cref="DecimalsToShow"/> decimals into the input box. While the user types, text that
    /// already reads as this value stays as typed.
    /// </summary>
    private void UpdateValueString(T value, bool force)
    {
        if (_inputTextBox is null)
        {
            return;
        }
        if (!force && _inputTextBox.IsKeyboardFocusWithin && TryParseValueString(_inputTextBox.Text, out var typed) && typed == value)
        {
            return;
        }

        string text = value.ToString("F" + DecimalsToShow, CultureInfo.CurrentCulture);
        if (_inputTextBox.Text != text)
        {
            _isUpdatingValueString = true;
            try
            {
                _inputTextBox.Text = text;
            }
            finally
            {
                _isUpdatingValueString = false;
            }
        }
    }
}
