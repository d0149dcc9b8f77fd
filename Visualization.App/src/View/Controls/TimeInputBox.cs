/*
 * Edits a time of day, stored as TotalMinutes counted from midnight, through separate hour and
 * minute text boxes and an AM/PM combo box that is shown only for 12-hour cultures. TotalMinutes
 * is the single source of truth. Its coerce callback writes the hour, minute and AM/PM parts, and
 * its change callback resets undo history and enables or disables the repeat buttons. User input
 * goes the other way. On Enter, on focus loss, on an AM/PM change, and on every step from keys,
 * wheel or repeat buttons, the parts are parsed back into minutes by ParseValueString and assigned
 * to TotalMinutes. All wiring happens in OnApplyTemplate, so none of it works until the template
 * supplies the hour, minute and AM/PM parts.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ZENROVEX.MVVM.Command;
using Common.Util;
using Logging;

namespace Visualization.App.View.Controls
{
    /// <summary>
    ///     A time input box containing hours, minutes and optionally the "am"/"pm" identifier (depends on culture setting).
    /// </summary>
    [TemplatePart(Name = "PART_InputTextBoxHour", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_InputTextBoxMinute", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_InputComboBoxAmPm", Type = typeof(ComboBox))]
    [TemplatePart(Name = "PART_CaretUpRepeatButton", Type = typeof(RepeatButton))]
    [TemplatePart(Name = "PART_CaretDownRepeatButton", Type = typeof(RepeatButton))]
    public class TimeInputBox : Control
    {
        #region Fields

        /// <summary>
        /// Minutes per hour, which is also the default major step; the default minor step; and the
        /// range of one day, 0 to 1440 minutes. DEFAULT_STEP_WIDTH_MAJOR is also the fixed divisor
        /// that splits minutes into hours, so changing it would change the hour arithmetic as well
        /// as the step.
        /// </summary>
        private const int DEFAULT_STEP_WIDTH_MAJOR = 60;
        private const int DEFAULT_STEP_WIDTH_MINOR = 10;
        private const int DEFAULT_MIN_VALUE = 0;
        private const int DEFAULT_MAX_VALUE = 1440;

        /// <summary>
        /// Template parts resolved in OnApplyTemplate and null until then. Every member that
        /// touches them null-checks first or runs only after they are resolved.
        /// </summary>
        private TextBox _inputTextBoxHour;
        private TextBox _inputTextBoxMinute;
        private ComboBox _inputComboBoxAmPm;
        private RepeatButton _caretUpRepeatButton;
        private RepeatButton _caretDownRepeatButton;

        #endregion

        #region Commands

        /// <summary>
        /// These are instance fields, so each control owns its own command objects. The key
        /// bindings and repeat buttons refer to these instances, and SetupCommands binds them on
        /// this control.
        /// </summary>
        private readonly RoutedUICommand _increaseValueMajorCommand = new RoutedUICommand(
            "Increase the value by a major step.", "IncreaseValueMajorCommand", typeof(TimeInputBox));

        private readonly RoutedUICommand _increaseValueMinorCommand = new RoutedUICommand(
            "Increase the value by a minor step.", "IncreaseValueMinorCommand", typeof(TimeInputBox));

        private readonly RoutedUICommand _decreaseValueMajorCommand = new RoutedUICommand(
            "Decrease the value by a major step.", "DecreaseValueMajorCommand", typeof(TimeInputBox));

        private readonly RoutedUICommand _decreaseValueMinorCommand = new RoutedUICommand(
            "Decrease the value by a major step.", "DecreaseValueMajorCommand", typeof(TimeInputBox));

        private readonly RoutedUICommand _updateValueStringCommand = new RoutedUICommand(
            "Update the string representation of the value.", "UpdateValueStringCommand", typeof(TimeInputBox));

        private readonly RoutedUICommand _cancelPendingChangesCommand = new RoutedUICommand(
            "Cancel the current input.", "CancelPendingChangesCommand", typeof(TimeInputBox));

        #endregion

        #region UI Culture

        /// <summary>
        /// The culture that decides the separator, 12- versus 24-hour layout and the AM/PM texts.
        /// The default DefaultThreadCurrentUICulture may be null, and in that case
        /// UpdateAmPmSelectionProperties falls back to CultureInfo.CurrentUICulture.
        /// </summary>
        public static readonly DependencyProperty UiCultureProperty = DependencyProperty.Register(
            nameof(UiCulture), typeof(CultureInfo), typeof(TimeInputBox),
            new PropertyMetadata(CultureInfo.DefaultThreadCurrentUICulture, OnUiCultureChanged));

        public CultureInfo UiCulture
        {
            get => (CultureInfo)GetValue(UiCultureProperty);
            set => SetValue(UiCultureProperty, value);
        }

        /// <summary>
        /// Rebuilds the separator, the 24-hour flag and the AM/PM items whenever the culture
        /// changes. Before the template is applied, it returns early because the combo box is null.
        /// </summary>
        private static void OnUiCultureChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is TimeInputBox amp) amp.UpdateAmPmSelectionProperties();
        }


        #endregion

        #region Time Separator 

        /// <summary>
        /// Read-only outside this class. UpdateAmPmSelectionProperties fills it from the culture,
        /// and it falls back to ":" when the culture gives only whitespace.
        /// </summary>
        private static readonly DependencyPropertyKey TimeSeparatorPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(TimeSeparator), typeof(string), typeof(TimeInputBox),
                new FrameworkPropertyMetadata(":", FrameworkPropertyMetadataOptions.None));

        public static readonly DependencyProperty TimeSeparatorProperty = TimeSeparatorPropertyKey.DependencyProperty;

        public string TimeSeparator
        {
            get => (string)GetValue(TimeSeparatorProperty);
            protected set => SetValue(TimeSeparatorPropertyKey, value);
        }

        #endregion

        #region Is 24-Hour Culture

        /// <summary>
        /// Read-only flag that decides how CoerceValue formats the hour and how ParseValueString
        /// reads the AM/PM index. It stays true until a template with an AM/PM combo box is
        /// applied.
        /// </summary>
        private static readonly DependencyPropertyKey Is24HourCulturePropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(Is24HourCulture), typeof(bool), typeof(TimeInputBox),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.None));

        public static readonly DependencyProperty Is24HourCultureProperty = Is24HourCulturePropertyKey.DependencyProperty;

        public bool Is24HourCulture
        {
            get => (bool)GetValue(Is24HourCultureProperty);
            protected set => SetValue(Is24HourCulturePropertyKey, value);
        }

        #endregion

        #region Enforce Bounds Values

        /// <summary>
        /// When true, values parsed from typed input are clamped to Minimum..Maximum by
        /// CoerceValueToBounds. Increase and decrease steps clamp to the bounds whether or not this
        /// is set.
        /// </summary>
        public static readonly DependencyProperty EnforceBoundariesProperty = DependencyProperty.Register(
            nameof(EnforceBoundaries), typeof(bool), typeof(TimeInputBox),
            new FrameworkPropertyMetadata(true));

        public bool EnforceBoundaries
        {
            get => (bool)GetValue(EnforceBoundariesProperty);
            set => SetValue(EnforceBoundariesProperty, value);
        }

        #endregion

        #region Step Width Major Property

        /// <summary>
        /// Step in minutes for Up/Down keys and the wheel over the hour box. It is used as a
        /// divisor in the step methods, so it must not be zero.
        /// </summary>
        public static readonly DependencyProperty StepWidthMajorProperty = DependencyProperty.Register(
            nameof(StepWidthMajor), typeof(int), typeof(TimeInputBox),
            new PropertyMetadata(DEFAULT_STEP_WIDTH_MAJOR));

        public int StepWidthMajor
        {
            get => (int)GetValue(StepWidthMajorProperty);
            set => SetValue(StepWidthMajorProperty, value);
        }

        #endregion

        #region Step Width Minor Property

        /// <summary>
        /// Step in minutes for the repeat buttons and for the wheel over the minute box or
        /// elsewhere on the control. It is also a divisor, so it must not be zero.
        /// </summary>
        public static readonly DependencyProperty StepWidthMinorProperty = DependencyProperty.Register(
            nameof(StepWidthMinor), typeof(int), typeof(TimeInputBox),
            new PropertyMetadata(DEFAULT_STEP_WIDTH_MINOR));

        public int StepWidthMinor
        {
            get => (int)GetValue(StepWidthMinorProperty);
            set => SetValue(StepWidthMinorProperty, value);
        }

        #endregion

        #region Time Value Property

        /// <summary>
        /// Minutes since midnight. The coerce callback does not clamp this value to Minimum or
        /// Maximum; only the input paths and the step methods keep it in range.
        /// </summary>
        public static readonly DependencyProperty TotalMinutesProperty = DependencyProperty.Register(
            nameof(TotalMinutes), typeof(int), typeof(TimeInputBox),
            new PropertyMetadata(DEFAULT_MIN_VALUE, OnValueChanged, CoerceValue));

        public int TotalMinutes
        {
            get => (int)GetValue(TotalMinutesProperty);
            set => SetValue(TotalMinutesProperty, value);
        }

        /// <summary>
        /// Runs after every effective change of TotalMinutes, clearing undo history and updating
        /// which repeat buttons are enabled.
        /// </summary>
        private static void OnValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(element is TimeInputBox input) || !(e.NewValue is int)) return;
            if (input._inputTextBoxHour != null)
            {
                // Setting UndoLimit on a WPF TextBox clears its undo queue. Dropping it to 0 and
                // back to 1 leaves a one-step history that starts at the committed value, so
                // Escape's Undo reverts only what was typed since.
                input._inputTextBoxHour.UndoLimit = 0;
                input._inputTextBoxHour.UndoLimit = 1;
            }

            if (input._inputTextBoxMinute != null)
            {
                input._inputTextBoxMinute.UndoLimit = 0;
                input._inputTextBoxMinute.UndoLimit = 1;
            }

            var value = (int)e.NewValue;
            // At the bounds the matching button is disabled; for example, TotalMinutes 1440 with
            // Maximum 1440 disables the up button.
            var enableUpButton = value < input.Maximum;
            var enableDownButton = value > input.Minimum;

            if (input._caretUpRepeatButton != null) input._caretUpRepeatButton.IsEnabled = enableUpButton;
            if (input._caretDownRepeatButton != null) input._caretDownRepeatButton.IsEnabled = enableDownButton;
        }

        /// <summary>
        /// Returns the value unchanged (0 for a non-int) and, as a side effect, writes it into the
        /// parts. InvalidateProperty from the Loaded handler relies on this to fill the text boxes.
        /// </summary>
        private static object CoerceValue(DependencyObject element, object baseValue)
        {
            if (!(baseValue is int value) || !(element is TimeInputBox input)) return 0;

            if (input._inputTextBoxHour != null)
            {
                // For example, 570 gives hour 9 and minute 30. In 24-hour layout the "D2" format
                // shows "09" and "30".
                var hourValue = value / DEFAULT_STEP_WIDTH_MAJOR;
                string format = "D2";

                // In 12-hour layout the hour has no leading zero, and hours 12 to 23 have 12
                // subtracted and select the second combo item. For example, 870 gives hour 14,
                // shown as "2", with index 1.
                if (!input.Is24HourCulture)
                {
                    format = "#0";
                    var isOclock = hourValue < 12;
                    if (input._inputComboBoxAmPm?.Items.Count >= 2)
                        input._inputComboBoxAmPm.SelectedIndex = isOclock ? 0 : 1;

                    if (!isOclock) hourValue -= 12;
                }

                input._inputTextBoxHour.Text = hourValue.ToString(format, CultureInfo.InvariantCulture);
            }

            if (input._inputTextBoxMinute != null)
            {
                // The remainder after whole hours, always shown with two digits; for example, 65
                // shows "05".
                var minuteValue = value % DEFAULT_STEP_WIDTH_MAJOR;
                input._inputTextBoxMinute.Text = minuteValue.ToString("D2",
                    CultureInfo.InvariantCulture);
            }

            return value;
        }

        #endregion

        #region Maximum Value Property

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(int), typeof(TimeInputBox),
            new PropertyMetadata(DEFAULT_MAX_VALUE, OnMaxValueChanged, CoerceMaxValue));

        public int Maximum
        {
            get => (int)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>
        /// Keeps Minimum &lt;= Maximum and pulls TotalMinutes down to the new maximum. For example,
        /// setting Maximum to 600 while TotalMinutes is 700 sets TotalMinutes to 600. It then
        /// refreshes the repeat buttons.
        /// </summary>
        private static void OnMaxValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is int) || !(element is TimeInputBox input)) return;
            var newValue = (int)e.NewValue;
            if (newValue < input.Minimum) input.Minimum = newValue;
            if (newValue <= input.TotalMinutes) input.TotalMinutes = newValue;

            var value = input.TotalMinutes;
            var enableUpButton = value < input.Maximum;
            var enableDownButton = value > input.Minimum;

            if (input._caretUpRepeatButton != null) input._caretUpRepeatButton.IsEnabled = enableUpButton;
            if (input._caretDownRepeatButton != null) input._caretDownRepeatButton.IsEnabled = enableDownButton;
        }


        /// <summary>
        /// Caps Maximum at one day, so a requested 2000 becomes 1440.
        /// </summary>
        private static object CoerceMaxValue(DependencyObject element, object baseValue)
        {
            var value = (int)baseValue;
            if (value > DEFAULT_MAX_VALUE) value = DEFAULT_MAX_VALUE;
            return value;
        }

        #endregion

        #region Minimum Value Property

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(int), typeof(TimeInputBox),
            new PropertyMetadata(DEFAULT_MIN_VALUE, OnMinValueChanged, CoerceMinValue));


        public int Minimum
        {
            get => (int)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        /// Mirror of OnMaxValueChanged. It raises Maximum if it is below the new minimum, raises
        /// TotalMinutes to the minimum when it is at or below it, and refreshes the repeat buttons.
        /// </summary>
        private static void OnMinValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is int) || !(element is TimeInputBox input)) return;
            var newValue = (int)e.NewValue;
            if (newValue > input.Maximum) input.Maximum = newValue;
            if (newValue >= input.TotalMinutes) input.TotalMinutes = newValue;

            var value = input.TotalMinutes;
            var enableUpButton = value < input.Maximum;
            var enableDownButton = value > input.Minimum;

            if (input._caretUpRepeatButton != null) input._caretUpRepeatButton.IsEnabled = enableUpButton;
            if (input._caretDownRepeatButton != null) input._caretDownRepeatButton.IsEnabled = enableDownButton;
        }

        /// <summary>
        /// Floors Minimum at 0, so a requested -30 becomes 0.
        /// </summary>
        private static object CoerceMinValue(DependencyObject element, object baseValue)
        {
            var value = (int)baseValue;
            if (value < DEFAULT_MIN_VALUE) value = DEFAULT_MIN_VALUE;
            return value;
        }

        #endregion

        #region Enter Command Property

        /// <summary>
        /// When set, Enter executes this command after committing the value, instead of moving
        /// focus to the next element.
        /// </summary>
        public static readonly DependencyProperty EnterCommandProperty = DependencyProperty.Register(
            nameof(EnterCommand), typeof(IAsyncCommand), typeof(TimeInputBox), new PropertyMetadata(null));

        public IAsyncCommand EnterCommand
        {
            get => (IAsyncCommand)GetValue(EnterCommandProperty);
            set => SetValue(EnterCommandProperty, value);
        }

        #endregion

        #region Disable Escape Behaviour Property

        /// <summary>
        /// Read only once, when the key bindings are created in OnApplyTemplate, so later changes
        /// have no effect on an applied template.
        /// </summary>
        public static readonly DependencyProperty DisableEscapeBehaviourProperty = DependencyProperty.Register(
            nameof(DisableEscapeBehaviour), typeof(bool), typeof(TimeInputBox), new PropertyMetadata(false));

        public bool DisableEscapeBehaviour
        {
            get => (bool)GetValue(DisableEscapeBehaviourProperty);
            set => SetValue(DisableEscapeBehaviourProperty, value);
        }

        #endregion

        #region Select Content On Focus Property

        /// <summary>
        /// Read only once, in OnApplyTemplate, to decide whether the GotFocus handlers call
        /// SelectContent.
        /// </summary>
        public static readonly DependencyProperty SelectContentOnFocusProperty = DependencyProperty.Register(
            nameof(SelectContentOnFocus), typeof(bool), typeof(TimeInputBox), new PropertyMetadata(true));

        public bool SelectContentOnFocus
        {
            get => (bool)GetValue(SelectContentOnFocusProperty);
            set => SetValue(SelectContentOnFocusProperty, value);
        }

        #endregion

        #region Static Constructor

        /// <summary>
        /// Points the default style lookup at this type, so the template that provides the PART_
        /// elements comes from the theme style for TimeInputBox.
        /// </summary>
        static TimeInputBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(TimeInputBox), new FrameworkPropertyMetadata(typeof(TimeInputBox)));
        }

        #endregion

        #region Event Overrides

        /// <summary>
        /// InvalidateProperty re-runs the coerce callback on the current value, and that callback
        /// is what writes the text of the parts.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Re-evaluate the value once the control is loaded so the text boxes show it.
            Loaded += (_, _) => { InvalidateProperty(TotalMinutesProperty); };
        }

        /// <summary>
        /// Only when the control itself receives focus, not one of its parts, is focus forwarded to
        /// the hour box. This keeps focus from being redirected while moving between the parts.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            if (ReferenceEquals(e.OriginalSource, this)) _inputTextBoxHour?.Focus();
            base.OnGotFocus(e);
        }

        /// <summary>
        /// Resolves the parts, then wires keys, commands, events and culture-dependent state.
        /// Repeat buttons are optional, but without the hour box, minute box and combo box the
        /// method logs and returns, leaving the control unwired.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _inputTextBoxHour = GetTemplateChild("PART_InputTextBoxHour") as TextBox;
            _inputTextBoxMinute = GetTemplateChild("PART_InputTextBoxMinute") as TextBox;
            _inputComboBoxAmPm = GetTemplateChild("PART_InputComboBoxAmPm") as ComboBox;
            _caretUpRepeatButton = GetTemplateChild("PART_CaretUpRepeatButton") as RepeatButton;
            _caretDownRepeatButton = GetTemplateChild("PART_CaretDownRepeatButton") as RepeatButton;

            if (_inputTextBoxHour == null || _inputTextBoxMinute == null || _inputComboBoxAmPm == null)
            {
                Logger.Default().Fatal("Did not resolved all parts for time input control!");
                return;
            }

            // Two characters per box is what lets InputTextBox_KeyUp detect a full box and jump
            // onward.
            _inputTextBoxHour.MaxLength = 2;
            _inputTextBoxMinute.MaxLength = 2;
            _inputTextBoxHour.KeyUp += InputTextBox_KeyUp;
            _inputTextBoxMinute.KeyUp += InputTextBox_KeyUp;

            // SetupCommands reads DisableEscapeBehaviour, and UpdateAmPmSelectionProperties needs
            // the combo box resolved above, so these calls must follow the part lookup.
            SetupCommands();
            SetupEvents();
            UpdateAmPmSelectionProperties();

            // The first enablement pass, because OnValueChanged did not see the repeat buttons if
            // the value was set before the template existed.
            var value = TotalMinutes;
            var enableUpButton = value < Maximum;
            var enableDownButton = value > Minimum;
            if (_caretUpRepeatButton != null) _caretUpRepeatButton.IsEnabled = enableUpButton;
            if (_caretDownRepeatButton != null) _caretDownRepeatButton.IsEnabled = enableDownButton;

            // Set up "SelectAll" for the time input boxes.
            if (SelectContentOnFocus)
            {
                _inputTextBoxHour.GotFocus += SelectContent;
                _inputTextBoxMinute.GotFocus += SelectContent;
            }

            // Select individual segments of the time when one has been clicked.
            _inputTextBoxHour.PreviewMouseDown += TextBoxOnPreviewMouseDown;
            _inputTextBoxMinute.PreviewMouseDown += TextBoxOnPreviewMouseDown;
            // Respect focus of time input control.
            _inputTextBoxHour.GotFocus += TextBoxOnGotFocusHandler;
            _inputTextBoxMinute.GotFocus += TextBoxOnGotFocusHandler;
        }

        /// <summary>
        /// Focus moves from the element that raised the key event, and the event is marked handled
        /// so the key is not processed further.
        /// </summary>
        private void InputTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBox)) return;

            // Focus jumps to the next element once a digit key fills the box and the caret is at its end.
            // For example, after typing "09" in the hours box, focus moves on to the minutes.
            bool isDigitKey = (e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9);
            if (isDigitKey && textBox.MaxLength == textBox.Text.Length && textBox.CaretIndex == textBox.Text.Length)
            {
                var keyboardFocusedElement = e.OriginalSource as FrameworkElement;
                e.Handled = true;
                keyboardFocusedElement?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Repeat buttons step by the minor width, and the Up/Down keys step by the major width
        /// through key bindings added below. Each command binding calls the matching private
        /// method.
        /// </summary>
        private void SetupCommands()
        {
            if (_caretDownRepeatButton != null) _caretDownRepeatButton.Command = _decreaseValueMinorCommand;
            if (_caretUpRepeatButton != null) _caretUpRepeatButton.Command = _increaseValueMinorCommand;

            CommandBindings.Add(new CommandBinding(_increaseValueMajorCommand,
                (_, _) => { IncreaseValueMajor(); }));
            CommandBindings.Add(new CommandBinding(_increaseValueMinorCommand,
                (_, _) => { IncreaseValueMinor(); }));
            CommandBindings.Add(new CommandBinding(_decreaseValueMajorCommand,
                (_, _) => { DecreaseValueMajor(); }));
            CommandBindings.Add(new CommandBinding(_decreaseValueMinorCommand,
                (_, _) => { DecreaseValueMinor(); }));
            CommandBindings.Add(new CommandBinding(_updateValueStringCommand,
                (_, _) =>
                {
                    // Enter commits typed text: parse, clamp when EnforceBoundaries is set,
                    // assign, and then put the caret at the end of the focused box.
                    if (_inputTextBoxHour == null || _inputTextBoxMinute == null || _inputComboBoxAmPm == null) return;

                    var parsedValue = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                        _inputComboBoxAmPm.SelectedIndex);
                    CoerceValueToBounds(ref parsedValue);
                    TotalMinutes = parsedValue;

                    if (_inputTextBoxHour.IsKeyboardFocused)
                        _inputTextBoxHour.CaretIndex = _inputTextBoxHour.Text.Length;
                    else if (_inputTextBoxMinute.IsKeyboardFocused)
                        _inputTextBoxMinute.CaretIndex = _inputTextBoxMinute.Text.Length;

                    // Move focus to the next control if the user has pressed enter.
                    // This indicates that the user intends to complete its current input.
                    if (EnterCommand != null)
                    {
                        ((ICommand)EnterCommand).Execute(null);
                    }
                    else
                    {
                        var tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                        if (Keyboard.FocusedElement is UIElement keyboardFocus) keyboardFocus.MoveFocus(tRequest);
                    }
                }));
            // Escape reverts the focused box with its one-step undo. Because OnValueChanged
            // cleared history at the last commit, this restores the text as it was committed.
            CommandBindings.Add(new CommandBinding(_cancelPendingChangesCommand,
                (_, _) =>
                {
                    if (_inputTextBoxHour == null || _inputTextBoxMinute == null) return;

                    if (_inputTextBoxHour.IsKeyboardFocused)
                        _inputTextBoxHour.Undo();
                    else if (_inputTextBoxMinute.IsKeyboardFocused) _inputTextBoxMinute.Undo();

                    // Move focus to the next control after the input has been cancelled.
                    var tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                    if (Keyboard.FocusedElement is UIElement keyboardFocus) keyboardFocus.MoveFocus(tRequest);
                }));

            // Setup certain key bindings for the  hours and minutes text box.
            SetupTextBoxKeyBindings(_inputTextBoxHour);
            SetupTextBoxKeyBindings(_inputTextBoxMinute);
        }

        /// <summary>
        /// Bindings live on each text box, so the keys act only while that box has keyboard focus.
        /// The Escape binding depends on DisableEscapeBehaviour at this moment.
        /// </summary>
        private void SetupTextBoxKeyBindings(TextBox? textBox)
        {
            if (textBox == null) return;

            textBox.InputBindings.Add(new KeyBinding(_increaseValueMajorCommand, new KeyGesture(Key.Up)));
            textBox.InputBindings.Add(new KeyBinding(_decreaseValueMajorCommand, new KeyGesture(Key.Down)));
            textBox.InputBindings.Add(new KeyBinding(_updateValueStringCommand, new KeyGesture(Key.Return)));
            if (!DisableEscapeBehaviour)
                textBox.InputBindings.Add(
                    new KeyBinding(_cancelPendingChangesCommand, new KeyGesture(Key.Escape)));
        }

        /// <summary>
        /// Adds handlers that turn focus loss and AM/PM changes into commits, and mouse wheel
        /// movement into steps.
        /// </summary>
        private void SetupEvents()
        {
            if (_inputTextBoxHour != null && _inputTextBoxMinute != null)
            {
                // Leaving any part commits its text using the same parse and clamp as Enter.
                // Unparsable text keeps the old TotalMinutes, and the coerce pass then rewrites
                // the box.
                _inputTextBoxHour.LostFocus += (_, _) =>
                {
                    var parsedValue = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                        _inputComboBoxAmPm.SelectedIndex);
                    CoerceValueToBounds(ref parsedValue);
                    TotalMinutes = parsedValue;
                };
                _inputTextBoxMinute.LostFocus += (_, _) =>
                {
                    var parsedValue = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                        _inputComboBoxAmPm.SelectedIndex);
                    CoerceValueToBounds(ref parsedValue);
                    TotalMinutes = parsedValue;
                };
                _inputComboBoxAmPm.LostFocus += (_, _) =>
                {
                    var parsedValue = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                        _inputComboBoxAmPm.SelectedIndex);
                    CoerceValueToBounds(ref parsedValue);
                    TotalMinutes = parsedValue;
                };
                // Picking AM or PM commits at once. CoerceValue setting SelectedIndex also raises
                // this event, and the reparse then yields the value being shown.
                _inputComboBoxAmPm.SelectionChanged += (_, _) =>
                {
                    var parsedValue = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                        _inputComboBoxAmPm.SelectedIndex);
                    CoerceValueToBounds(ref parsedValue);
                    TotalMinutes = parsedValue;
                };

                // The wheel over the hour box steps by the major width and over the minute box by
                // the minor width. Marking the event handled keeps the control-level handler below
                // from stepping a second time.
                _inputTextBoxHour.MouseWheel += (_, args) =>
                {
                    if (args.Delta > 0)
                    {
                        args.Handled = true;
                        IncreaseValueMajor();
                    }
                    else if (args.Delta < 0)
                    {
                        args.Handled = true;
                        DecreaseValueMajor();
                    }
                };
                _inputTextBoxMinute.MouseWheel += (_, args) =>
                {
                    if (args.Delta > 0)
                    {
                        args.Handled = true;
                        IncreaseValueMinor();
                    }
                    else if (args.Delta < 0)
                    {
                        args.Handled = true;
                        DecreaseValueMinor();
                    }
                };
            }

            // The wheel anywhere else on the control steps by the minor width, unless a part
            // already handled the event.
            MouseWheel += (_, args) =>
            {
                if (args.Handled) return;

                if (args.Delta > 0)
                    IncreaseValueMinor();
                else if (args.Delta < 0) DecreaseValueMinor();
            };
        }

        #endregion

        #region Internal Update Methods

        /// <summary>
        /// Returns early when no template is applied. Otherwise it updates the separator, the
        /// 24-hour flag and the AM/PM items from the culture.
        /// </summary>
        private void UpdateAmPmSelectionProperties()
        {
            if (_inputComboBoxAmPm == null)
                return;

            // Update the time separator.
            var culture = UiCulture ?? CultureInfo.CurrentUICulture;
            // Some cultures give an empty or whitespace separator, and ":" is used then so the
            // hour and minute stay visibly apart.
            var timeSeparator = culture.DateTimeFormat.TimeSeparator;
            if (string.IsNullOrWhiteSpace(timeSeparator)) timeSeparator = ":";
            TimeSeparator = timeSeparator;

            // Is24HourCulture is set before the items are rebuilt, so the SelectionChanged raised
            // by Items.Clear parses in 12-hour mode.
            var is24HourCulture = culture.Is24HourCulture();
            Is24HourCulture = is24HourCulture;

            if (is24HourCulture)
            {
                // The AM PM combo box will be hidden for 24 hour cultures.
                _inputComboBoxAmPm.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Update the Am Pm combo box.
                _inputComboBoxAmPm.Visibility = Visibility.Visible;
                var amString = culture.DateTimeFormat.AMDesignator;
                var pmString = culture.DateTimeFormat.PMDesignator;
                _inputComboBoxAmPm.IsEditable = false;
                // Clear resets SelectedIndex to -1. ParseValueString then returns the current
                // TotalMinutes for that index, so the raised SelectionChanged does not alter the
                // value before SetAmPmSelection picks the right item.
                _inputComboBoxAmPm.Items.Clear();
                _inputComboBoxAmPm.Items.Add(amString);
                _inputComboBoxAmPm.Items.Add(pmString);
                SetAmPmSelection();
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Selects PM (index 1) from 720 minutes (noon) onward, and AM otherwise. It does nothing
        /// until both items exist.
        /// </summary>
        private void SetAmPmSelection()
        {
            if (_inputComboBoxAmPm == null || _inputComboBoxAmPm.Items.Count < 2)
                return;

            _inputComboBoxAmPm.SelectedIndex = TotalMinutes >= 12 * 60 ? 1 : 0;
        }

        /// <summary>
        /// Clamps in place only when EnforceBoundaries is true. For example, with Minimum 60 a
        /// parsed 30 becomes 60.
        /// </summary>
        private void CoerceValueToBounds(ref int value)
        {
            if (EnforceBoundaries)
            {
                if (value < Minimum)
                    value = Minimum;
                else if (value > Maximum) value = Maximum;
            }
        }

        /// <summary>
        /// Steps up from the value currently typed, not from TotalMinutes, so pending edits are
        /// included. Off-grid values snap up to the next multiple of the step. The result is capped
        /// at Maximum and the focused box is reselected.
        /// </summary>
        private void IncreaseValueMajor()
        {
            if (_inputTextBoxHour == null || _inputTextBoxMinute == null || _inputComboBoxAmPm == null) return;

            var value = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                _inputComboBoxAmPm.SelectedIndex);
            // A typed value already above Maximum makes the step do nothing, leaving the text for
            // the commit path to clamp.
            if (value > Maximum) return; // Do not assign an invalid value to Value.

            var stepWidth = StepWidthMajor;
            // On the grid, 120 with step 60 becomes 180. Off the grid, 125 becomes 185, minus the
            // remainder 5, giving 180.
            if (value % stepWidth == 0)
                value += stepWidth;
            else
            {
                value += stepWidth;
                value -= value % stepWidth;
            }

            if (value > Maximum) value = Maximum;
            TotalMinutes = value;
            SelectCurrentTextBox();
        }

        /// <summary>
        /// Same as IncreaseValueMajor with StepWidthMinor. With step 10, 47 becomes 57 minus 7,
        /// giving 50, and 50 becomes 60.
        /// </summary>
        private void IncreaseValueMinor()
        {
            if (_inputTextBoxHour == null || _inputTextBoxMinute == null || _inputComboBoxAmPm == null) return;

            var value = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                _inputComboBoxAmPm.SelectedIndex);
            if (value > Maximum) return; // Do not assign an invalid value to Value.

            var stepWidth = StepWidthMinor;
            if (value % stepWidth == 0)
                value += stepWidth;
            else
            {
                value += stepWidth;
                value -= value % stepWidth;
            }

            if (value > Maximum) value = Maximum;
            TotalMinutes = value;
            SelectCurrentTextBox();
        }

        /// <summary>
        /// Steps down from the typed value. On-grid values drop a whole step, and off-grid values
        /// drop to the multiple of the step below them. The result is floored at Minimum.
        /// </summary>
        private void DecreaseValueMajor()
        {
            if (_inputTextBoxHour == null || _inputTextBoxMinute == null || _inputComboBoxAmPm == null) return;

            var value = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                _inputComboBoxAmPm.SelectedIndex);
            if (value < Minimum) return; // Do not assign an invalid value to Value.

            var stepWidth = StepWidthMajor;
            // With step 60, 180 becomes 120 and 125 becomes 125 minus 5, giving 120, so an
            // off-grid value first lands on the grid.
            if (value % stepWidth == 0)
                value -= stepWidth;
            else
                value -= value % stepWidth;

            if (value < Minimum) value = Minimum;
            TotalMinutes = value;
            SelectCurrentTextBox();
        }

        /// <summary>
        /// Same as DecreaseValueMajor with StepWidthMinor. With step 10, 47 becomes 40 and 40
        /// becomes 30.
        /// </summary>
        private void DecreaseValueMinor()
        {
            if (_inputTextBoxHour == null || _inputTextBoxMinute == null || _inputComboBoxAmPm == null) return;

            var value = ParseValueString(_inputTextBoxHour.Text, _inputTextBoxMinute.Text,
                _inputComboBoxAmPm.SelectedIndex);
            if (value < Minimum) return; // Do not assign an invalid value to Value.

            var stepWidth = StepWidthMinor;
            if (value % stepWidth == 0)
                value -= stepWidth;
            else
                value -= value % stepWidth;

            if (value < Minimum) value = Minimum;
            TotalMinutes = value;
            SelectCurrentTextBox();
        }

        /// <summary>
        /// Converts the parts into minutes since midnight. Any part it cannot read makes it return
        /// the current TotalMinutes, so bad input leaves the value unchanged.
        /// </summary>
        private int ParseValueString(string hourValueString, string minuteValueString, int amPmSelectedIndex)
        {
            // An empty hour or minute box counts as no change rather than zero.
            if (string.IsNullOrWhiteSpace(hourValueString) || string.IsNullOrWhiteSpace(minuteValueString)) return TotalMinutes;

            var is24HourCulture = Is24HourCulture;
            // In 12-hour layout only index 0 or 1 is accepted, so -1 during the item rebuild or
            // with no selection keeps the current value.
            if (!is24HourCulture && amPmSelectedIndex != 0 && amPmSelectedIndex != 1)
                return TotalMinutes;

            // Parse the hour.
            if (!int.TryParse(hourValueString,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture,
                out var hourValue))
                return TotalMinutes;

            // Parse the minute.
            if (!int.TryParse(minuteValueString,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture,
                out var minuteValue))
                return TotalMinutes;

            // Convert hour and minute information to total minutes from midnight.
            var totalMinutes = hourValue * DEFAULT_STEP_WIDTH_MAJOR + minuteValue;
            // PM adds 720 minutes, so "3" and "45" with PM give 3 × 60 + 45 + 720 = 945. Minutes
            // are not limited to 0–59: "1" and "75" give 135, which the next coerce shows as
            // 02:15.
            if (!is24HourCulture && amPmSelectedIndex == 1)
                totalMinutes += 12 * DEFAULT_STEP_WIDTH_MAJOR;

            return totalMinutes;
        }

        /// <summary>
        /// On the first press into an unfocused box, it takes focus and marks the press handled.
        /// The text box therefore does not also treat it as a click that places the caret and drops
        /// the focus selection.
        /// </summary>
        private static void TextBoxOnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Deferred at Input priority, so the caret move and select-all run after the focus change
        /// and any pending input are processed and are not undone by them. int.MaxValue puts the
        /// caret at the end.
        /// </summary>
        private static void TextBoxOnGotFocusHandler(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox textBox)) return;
            textBox.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                textBox.CaretIndex = int.MaxValue;
                textBox.SelectAll();
            }));
        }

        /// <summary>
        /// After a step rewrites the text, this reselects the focused box so the next typed digits
        /// replace it. The step methods call it only after the null checks on both boxes.
        /// </summary>
        private void SelectCurrentTextBox()
        {
            if (_inputTextBoxHour.IsKeyboardFocused)
            {
                _inputTextBoxHour.CaretIndex = int.MaxValue;
                _inputTextBoxHour.SelectAll();
            }
            else if (_inputTextBoxMinute.IsKeyboardFocused)
            {
                _inputTextBoxMinute.CaretIndex = int.MaxValue;
                _inputTextBoxMinute.SelectAll();
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Public entry point that focuses the hour box and selects its text. It does nothing
        /// before the template is applied.
        /// </summary>
        public void FocusAndSelect()
        {
            if (_inputTextBoxHour == null) return;
            _inputTextBoxHour.CaretIndex = int.MaxValue;
            Keyboard.Focus(_inputTextBoxHour);
            _inputTextBoxHour.SelectAll();
        }

        /// <summary>
        /// Attached to GotFocus only when SelectContentOnFocus was true at template time. It
        /// selects whichever box holds keyboard focus.
        /// </summary>
        public void SelectContent(object sender, RoutedEventArgs e)
        {
            if (_inputTextBoxHour != null && _inputTextBoxHour.IsKeyboardFocused)
                _inputTextBoxHour.SelectAll();
            else if (_inputTextBoxMinute != null && _inputTextBoxMinute.IsKeyboardFocused)
                _inputTextBoxMinute.SelectAll();
        }

        #endregion
    }
}
