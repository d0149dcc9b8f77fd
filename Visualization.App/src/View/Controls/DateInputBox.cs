namespace Visualization.App.View.Controls
{
	using System;
	using System.Globalization;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;

	using ZENROVEX.MVVM.Command;

	using Logging;

	[TemplatePart(Name = "PART_InputTextBoxDay", Type = typeof(TextBox))]
	[TemplatePart(Name = "PART_InputTextBoxMonth", Type = typeof(TextBox))]
	[TemplatePart(Name = "PART_InputTextBoxYear", Type = typeof(TextBox))]
	public class DateInputBox : Control
	{
		static DateInputBox()
		{
			DefaultStyleKeyProperty.OverrideMetadata(
				typeof(DateInputBox),
				new FrameworkPropertyMetadata(typeof(DateInputBox)));
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);

			// Ensure the initial value is coerced after the entire visual tree is initialized.
			// With AdornedElementPlaceholder this ensures that the error flag is propagated up to the AdornerDecorator.
			Loaded += (_, _) => InvalidateProperty(ValueProperty);
		}

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			// Focus entering the control itself is forwarded to the day box, so tabbing into the
			// control or focusing it from code always starts at the day.
			if (ReferenceEquals(e.OriginalSource, this))
			{
				_inputTextBoxDay?.Focus();
			}

			base.OnGotFocus(e);
		}

		/// <summary>
		/// Identifies the <see cref="UiCulture"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty UiCultureProperty =
			DependencyProperty.Register(
				nameof(UiCulture),
				typeof(CultureInfo),
				typeof(DateInputBox),
				new PropertyMetadata(CultureInfo.DefaultThreadCurrentUICulture, OnUiCultureChanged));

		private static readonly DependencyPropertyKey DateSeparatorPropertyKey =
			DependencyProperty.RegisterReadOnly(
				nameof(DateSeparator),
				typeof(string),
				typeof(DateInputBox),
				new FrameworkPropertyMetadata(@"."));

		/// <summary>
		/// Identifies the <see cref="DateSeparator"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty DateSeparatorProperty
			= DateSeparatorPropertyKey.DependencyProperty;

		/// <summary>
		/// Identifies the <see cref="EnforceBoundaries"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty EnforceBoundariesProperty =
			DependencyProperty.Register(
				nameof(EnforceBoundaries),
				typeof(bool),
				typeof(DateInputBox),
				new FrameworkPropertyMetadata(true));

		/// <summary>
		/// Identifies the <see cref="Value"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register(
				nameof(Value),
				typeof(DateTime),
				typeof(DateInputBox),
				new PropertyMetadata(DateTime.Today, OnValueChanged, CoerceValue));

		/// <summary>
		/// Identifies the <see cref="Maximum"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty MaximumProperty =
			DependencyProperty.Register(
				nameof(Maximum),
				typeof(DateTime),
				typeof(DateInputBox),
				new PropertyMetadata(DateTime.MaxValue, OnMaxValueChanged));

		/// <summary>
		/// Identifies the <see cref="Minimum"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty MinimumProperty =
			DependencyProperty.Register(
				nameof(Minimum),
				typeof(DateTime),
				typeof(DateInputBox),
				new PropertyMetadata(DateTime.UnixEpoch, OnMinValueChanged));

		/// <summary>
		/// Identifies the <see cref="EnterCommand"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty EnterCommandProperty =
			DependencyProperty.Register(
				nameof(EnterCommand),
				typeof(IAsyncCommand),
				typeof(DateInputBox),
				new PropertyMetadata(null));

		/// <summary>
		/// Identifies the <see cref="DisableEscapeBehaviour"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty DisableEscapeBehaviourProperty =
			DependencyProperty.Register(
				nameof(DisableEscapeBehaviour),
				typeof(bool),
				typeof(DateInputBox),
				new PropertyMetadata(false));

		/// <summary>
		/// Identifies the <see cref="SelectContentOnFocus"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty SelectContentOnFocusProperty = DependencyProperty.Register(
			nameof(SelectContentOnFocus),
			typeof(bool),
			typeof(DateInputBox),
			new PropertyMetadata(true));

		/// <summary>
		/// Increase year value command.
		/// </summary>
		private readonly RoutedUICommand _increaseYearValueCommand = new RoutedUICommand(
			"Increase the value by a year.",
			"IncreaseYearValueCommand",
			typeof(DateInputBox));

		/// <summary>
		/// Increase month value command.
		/// </summary>
		private readonly RoutedUICommand _increaseMonthValueCommand = new RoutedUICommand(
			"Increase the value by a month.",
			"IncreaseMonthValueCommand",
			typeof(DateInputBox));

		/// <summary>
		/// Increase day value command.
		/// </summary>
		private readonly RoutedUICommand _increaseDayValueCommand = new RoutedUICommand(
			"Increase the value by a day.",
			"IncreaseDayValueCommand",
			typeof(DateInputBox));

		/// <summary>
		/// Decrease year value command.
		/// </summary>
		private readonly RoutedUICommand _decreaseYearValueCommand = new RoutedUICommand(
			"Decrease the value by a year.",
			"DecreaseYearValueCommand",
			typeof(DateInputBox));

		/// <summary>
		/// Decrease month value command.
		/// </summary>
		private readonly RoutedUICommand _decreaseMonthValueCommand = new RoutedUICommand(
			"Decrease the value by a month.",
			"DecreaseMonthValueCommand",
			typeof(DateInputBox));

		/// <summary>
		/// Decrease day value command.
		/// </summary>
		private readonly RoutedUICommand _decreaseDayValueCommand = new RoutedUICommand(
			"Decrease the value by a day.",
			"DecreaseDayValueCommand",
			typeof(DateInputBox));

		/// <summary>
		/// Update value string command.
		/// </summary>
		private readonly RoutedUICommand _updateValueStringCommand = new RoutedUICommand(
			"Update the string representation of the value.",
			"UpdateValueStringCommand",
			typeof(DateInputBox));

		/// <summary>
		/// Cancel pending changes command.
		/// </summary>
		private readonly RoutedUICommand _cancelPendingChangesCommand = new RoutedUICommand(
			"Cancel the current input.",
			"CancelPendingChangesCommand",
			typeof(DateInputBox));

		/// <summary>
		/// Day text box element.
		/// </summary>
		private TextBox _inputTextBoxDay;

		/// <summary>
		/// Month text box element.
		/// </summary>
		private TextBox _inputTextBoxMonth;

		/// <summary>
		/// Year text box element.
		/// </summary>
		private TextBox _inputTextBoxYear;

		/// <summary>
		/// Override method
		/// gets called when template is applied.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			_inputTextBoxDay = GetTemplateChild("PART_InputTextBoxDay") as TextBox;
			_inputTextBoxMonth = GetTemplateChild("PART_InputTextBoxMonth") as TextBox;
			_inputTextBoxYear = GetTemplateChild("PART_InputTextBoxYear") as TextBox;

			if (_inputTextBoxDay == null || _inputTextBoxMonth == null || _inputTextBoxYear == null)
			{
				log4net.ILog logger = Logger.Default();
				logger.Fatal(@"Did not resolved all mandatory parts for date time input control!");

				// Without all three parts no bindings or handlers are attached, leaving only
				// display through coercion.
				return;
			}

			// These lengths must match the D2/D2/D4 formatting in CoerceValue, since
			// InputTextBox_KeyUp advances focus when the text length reaches MaxLength.
			_inputTextBoxDay.MaxLength = 2;
			_inputTextBoxMonth.MaxLength = 2;
			_inputTextBoxYear.MaxLength = 4;

			_inputTextBoxDay.KeyUp += InputTextBox_KeyUp;
			_inputTextBoxMonth.KeyUp += InputTextBox_KeyUp;
			_inputTextBoxYear.KeyUp += InputTextBox_KeyUp;

			SetupCommands();
			SetupEvents();

			_inputTextBoxDay.PreviewMouseDown += TextBoxOnPreviewMouseDown;
			_inputTextBoxMonth.PreviewMouseDown += TextBoxOnPreviewMouseDown;
			_inputTextBoxYear.PreviewMouseDown += TextBoxOnPreviewMouseDown;

			// Read only once when the template is applied; changing SelectContentOnFocus later has
			// no effect until the template is applied again.
			if (SelectContentOnFocus)
			{
				_inputTextBoxDay.GotFocus += SelectContent;
				_inputTextBoxMonth.GotFocus += SelectContent;
				_inputTextBoxYear.GotFocus += SelectContent;
			}
		}

		/// <summary>
		/// Tries to move the focus to the neighbour of the date placeholder if the
		/// entered text fills the maximum character length.
		/// </summary>
		/// <param name="sender">The sending object.</param>
		/// <param name="e">The reference to the <see cref="KeyEventArgs"/> instance containing the event data.</param>
		private static void InputTextBox_KeyUp(object sender, KeyEventArgs e)
		{
			// Get the current text box.
			TextBox textBox = sender as TextBox;
			if (textBox == null)
			{
				return;
			}

			// Only handle tab jump after a digit key when the max length is filled and the caret is at the end of input.
			bool isDigitKey = (e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9);
			if (isDigitKey && textBox.MaxLength == textBox.Text.Length && textBox.CaretIndex == textBox.Text.Length)
			{
				e.Handled = true;
				if (e.OriginalSource is not FrameworkElement focusedControl)
				{
					return;
				}

				// Focus moves from the event's original source, normally the text box itself, to
				// the next element in tab order, which after the year box leaves the control.
				focusedControl.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
			}
		}

		/// <summary>
		/// Setups the keyboard shortcuts as command bindings.
		/// </summary>
		private void SetupCommands()
		{
			// Setup default commands.
			CommandBindings.Add(new CommandBinding(_updateValueStringCommand, (_, _) => ParseValueStrings()));
			CommandBindings.Add(new CommandBinding(_cancelPendingChangesCommand, (_, _) => CancelPendingChanges()));
			CommandBindings.Add(new CommandBinding(_increaseDayValueCommand, (_, _) => IncreaseDayValue()));
			CommandBindings.Add(new CommandBinding(_decreaseDayValueCommand, (_, _) => DecreaseDayValue()));
			CommandBindings.Add(new CommandBinding(_increaseMonthValueCommand, (_, _) => IncreaseMonthValue()));
			CommandBindings.Add(new CommandBinding(_decreaseMonthValueCommand, (_, _) => DecreaseMonthValue()));
			CommandBindings.Add(new CommandBinding(_increaseYearValueCommand, (_, _) => IncreaseYearValue()));
			CommandBindings.Add(new CommandBinding(_decreaseYearValueCommand, (_, _) => DecreaseYearValue()));

			// Setup key gestures for each element.
			SetupTextBoxKeyBindings(_inputTextBoxDay, _increaseDayValueCommand, _decreaseDayValueCommand);
			SetupTextBoxKeyBindings(_inputTextBoxMonth, _increaseMonthValueCommand, _decreaseMonthValueCommand);
			SetupTextBoxKeyBindings(_inputTextBoxYear, _increaseYearValueCommand, _decreaseYearValueCommand);
		}

		/// <summary>
		/// Sets up the text box key bindings.
		/// </summary>
		/// <param name="textBox">The text box.</param>
		/// <param name="increaseCommand">The increase command.</param>
		/// <param name="decreaseCommand">The decrease command.</param>
		private void SetupTextBoxKeyBindings(
			TextBox textBox,
			RoutedUICommand increaseCommand,
			RoutedUICommand decreaseCommand)
		{
			if (textBox == null)
			{
				return;
			}

			textBox.InputBindings.Add(new KeyBinding(increaseCommand, new KeyGesture(Key.Up)));
			textBox.InputBindings.Add(new KeyBinding(decreaseCommand, new KeyGesture(Key.Down)));
			textBox.MouseWheel += (_, args) =>
									{
										// Zero-delta wheel events are left unhandled so they can
										// bubble to a parent.
										if (args.Delta > 0)
										{
											args.Handled = true;
											// Executing with the text box as target routes the
											// command up to this control's CommandBindings.
											increaseCommand.Execute(null, textBox);
											return;
										}

										if (args.Delta < 0)
										{
											args.Handled = true;
											decreaseCommand.Execute(null, textBox);
										}
									};

			textBox.InputBindings.Add(new KeyBinding(_updateValueStringCommand, new KeyGesture(Key.Enter)));

			// Also read only at template time, so the Escape binding reflects
			// DisableEscapeBehaviour as set before the template is applied.
			if (!DisableEscapeBehaviour)
			{
				textBox.InputBindings.Add(new KeyBinding(_cancelPendingChangesCommand, new KeyGesture(Key.Escape)));
			}
		}

		/// <summary>
		/// Parses the input value strings for the individual date elements and updates the <see cref="Value"/> property.
		/// </summary>
		private void ParseValueStrings()
		{
			if (_inputTextBoxDay == null || _inputTextBoxMonth == null || _inputTextBoxYear == null)
			{
				return;
			}

			DateTime parsedDate = ParseValueString();
			// Enter applies the EnforceBoundaries setting, whereas losing focus passes false and
			// the step commands always pass true.
			Value = CoerceValueToBounds(parsedDate, EnforceBoundaries);

			// Place caret at the end of the day string [DD].[MM].[YYYY]
			if (_inputTextBoxDay.IsKeyboardFocused)
			{
				_inputTextBoxDay.CaretIndex = _inputTextBoxDay.Text.Length;
			}

			// Place caret at the end of the month string [DD].[MM].[YYYY]
			else if (_inputTextBoxMonth.IsKeyboardFocused)
			{
				_inputTextBoxMonth.CaretIndex = _inputTextBoxMonth.Text.Length;
			}

			// Place caret at the end of the year string [DD].[MM].[YYYY]
			else if (_inputTextBoxYear.IsKeyboardFocused)
			{
				_inputTextBoxYear.CaretIndex = _inputTextBoxYear.Text.Length;
			}

			// EnterCommand replaces focus movement instead of adding to it; when it is set, focus
			// stays in the current box after Enter.
			if (EnterCommand != null)
			{
				((ICommand)EnterCommand).Execute(null);
			}
			else
			{
				// Move the focus to the next element which is focusable.
				TraversalRequest focusNavDir = new TraversalRequest(FocusNavigationDirection.Next);
				if (Keyboard.FocusedElement is UIElement elementWithFocus)
				{
					elementWithFocus.MoveFocus(focusNavDir);
				}
			}
		}

		/// <summary>
		/// Cancels pending input changes and undos the last change.
		/// </summary>
		private void CancelPendingChanges()
		{
			if (_inputTextBoxDay == null || _inputTextBoxMonth == null || _inputTextBoxYear == null)
			{
				return;
			}

			// Undo the change of the focused text box.
			if (_inputTextBoxDay.IsKeyboardFocused)
			{
				_inputTextBoxDay.Undo();
			}
			else if (_inputTextBoxMonth.IsKeyboardFocused)
			{
				_inputTextBoxMonth.Undo();
			}
			else if (_inputTextBoxYear.IsKeyboardFocused)
			{
				_inputTextBoxYear.Undo();
			}

			// Move the focus to the next element which is focusable.
			TraversalRequest focusNavDir = new TraversalRequest(FocusNavigationDirection.Next);
			// After Undo, focus moves on, so leaving the box fires LostFocus, which parses the
			// restored text and commits it to Value.
			if (Keyboard.FocusedElement is UIElement elementWithFocus)
			{
				elementWithFocus.MoveFocus(focusNavDir);
			}
		}

		/// <summary>
		/// Setups the events for the text boxes.
		/// </summary>
		private void SetupEvents()
		{
			if (_inputTextBoxDay == null || _inputTextBoxMonth == null || _inputTextBoxYear == null)
			{
				return;
			}

			_inputTextBoxDay.LostFocus += InputTextBox_OnLostFocus;
			_inputTextBoxMonth.LostFocus += InputTextBox_OnLostFocus;
			_inputTextBoxYear.LostFocus += InputTextBox_OnLostFocus;
		}

		/// <summary>
		/// Event when a text box lost focus.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void InputTextBox_OnLostFocus(object sender, RoutedEventArgs e)
		{
			// This reads all three boxes unconditionally; if the template parts were not resolved
			// the handlers are never attached, so these fields are non-null here.
			DateTime parsedDate = ParseValueString(
				_inputTextBoxDay.Text,
				_inputTextBoxMonth.Text,
				_inputTextBoxYear.Text);

			// Leaving a box never clamps to Minimum/Maximum, even when EnforceBoundaries is true;
			// only the ValueProperty coercion callback applies bounds then.
			Value = CoerceValueToBounds(parsedDate, false);
		}

		/// <summary>
		/// Gets or sets the culture used during parsing and date retrieval from the system..
		/// </summary>
		public CultureInfo UiCulture
		{
			get => (CultureInfo)GetValue(UiCultureProperty);
			set => SetValue(UiCultureProperty, value);
		}

		/// <summary>
		/// Event when <see cref="UiCulture"/> value has changed.
		/// </summary>
		/// <param name="element">The dependency object.</param>
		/// <param name="e">The property event arguments.</param>
		private static void OnUiCultureChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
		{
			DateInputBox control = element as DateInputBox;
			if (control == null)
			{
				return;
			}

			string dateSeparator = control.UiCulture?.DateTimeFormat.DateSeparator;
			if (string.IsNullOrWhiteSpace(dateSeparator))
			{
				dateSeparator = @".";
			}

			control.DateSeparator = dateSeparator;
		}

		/// <summary>
		/// Gets the separator used between the date parts within the textual representation of dates.
		/// </summary>
		public string DateSeparator
		{
			get => (string)GetValue(DateSeparatorProperty);
			protected set => SetValue(DateSeparatorProperty, value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether to enforces minimum/maximum boundaries when date value changes.
		/// </summary>
		public bool EnforceBoundaries
		{
			get => (bool)GetValue(EnforceBoundariesProperty);
			set => SetValue(EnforceBoundariesProperty, value);
		}

		/// <summary>
		/// Gets or sets the <see cref="DateTime"/> this instance represents.
		/// </summary>
		public DateTime Value
		{
			get => (DateTime)GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		/// <summary>
		/// Event when <see cref="Value"/> value has changed.
		/// </summary>
		/// <param name="element">The dependency object.</param>
		/// <param name="e">The property event arguments.</param>
		private static void OnValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
		{
			DateInputBox control = element as DateInputBox;
			if (control == null)
			{
				return;
			}

			if (control._inputTextBoxDay != null)
			{
				// Reset the undo limit.
				control._inputTextBoxDay.UndoLimit = 0;

				// Re-enable undo and set the undo limit to one. We only need to remember the most recent change.
				control._inputTextBoxDay.UndoLimit = 1;
			}

			if (control._inputTextBoxMonth != null)
			{
				// Reset the undo limit.
				control._inputTextBoxMonth.UndoLimit = 0;
				// Re-enable undo and set the undo limit to one. We only need to remember the most recent change.
				control._inputTextBoxMonth.UndoLimit = 1;
			}

			if (control._inputTextBoxYear != null)
			{
				// Reset the undo limit.
				control._inputTextBoxYear.UndoLimit = 0;
				// Re-enable undo and set the undo limit to one. We only need to remember the most recent change.
				control._inputTextBoxYear.UndoLimit = 1;
			}
		}

		/// <summary>
		/// Event when value needs to be coerced.
		/// </summary>
		/// <param name="element">The dependency object.</param>
		/// <param name="baseValue">The base value.</param>
		/// <returns>The coerced value.</returns>
		private static object CoerceValue(DependencyObject element, object baseValue)
		{
			// Returning the int 0 for a non-DateTime base value does not match the DateTime
			// property type; the DateTime check must stay ahead of the cast below.
			if (!(baseValue is DateTime) || !(element is DateInputBox control))
			{
				return 0;
			}

			DateTime value = (DateTime)baseValue;
			// Coercion is where the three boxes get rewritten, so any path that assigns Value,
			// including an unchanged one, refreshes the text and discards unconfirmed typing.
			DateTime coercedValue = control.CoerceValueToBounds(value, control.EnforceBoundaries);

			if (control._inputTextBoxDay != null)
			{
				// D2/D4 with invariant culture keeps the boxes at exactly MaxLength digits, e.g. 7
				// March 2024 shows "07", "03", "2024", which the KeyUp auto-advance relies on.
				control._inputTextBoxDay.Text = coercedValue.Day.ToString(@"D2", CultureInfo.InvariantCulture);
			}

			if (control._inputTextBoxMonth != null)
			{
				control._inputTextBoxMonth.Text = coercedValue.Month.ToString(@"D2", CultureInfo.InvariantCulture);
			}

			if (control._inputTextBoxYear != null)
			{
				control._inputTextBoxYear.Text = coercedValue.Year.ToString(@"D4", CultureInfo.InvariantCulture);
			}

			return coercedValue;
		}

		/// <summary>
		/// Coerces the provided date to the defined <see cref="Minimum"/> and <see cref="Maximum"/> boundaries.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="enforceBoundaries">Enforce value boundaries.</param>
		/// <returns>The coerced value.</returns>
		private DateTime CoerceValueToBounds(DateTime value, bool enforceBoundaries)
		{
			// Ensure we are not exceeding the boundaries.
			if (enforceBoundaries)
			{
				// Validate against minimum
				if (value < Minimum)
				{
					return Minimum;
				}

				// Validate against maximum
				if (value > Maximum)
				{
					return Maximum;
				}
			}

			return value;
		}

		/// <summary>
		/// Increases the day value by a day.
		/// </summary>
		private void IncreaseDayValue()
		{
			DateTime newValue;
			DateTime parsedValue = ParseValueString();
			// Stepping reads the typed text, not Value, so a pending edit is committed together
			// with the step; if the boxes are unparsable the current Value is stepped.
			if (parsedValue >= Maximum)
			{
				// Already maximum.
				return;
			}

			// Validate for out of boundary exception
			try
			{
				// AddDays throws ArgumentOutOfRangeException past DateTime.MinValue/MaxValue;
				// falling back to Value makes the step a no-op at the calendar edges.
				newValue = parsedValue.AddDays(1);
			}
			catch (ArgumentOutOfRangeException)
			{
				newValue = Value;
			}

			// Bounds are always enforced for steps, so a step can land exactly on Minimum or
			// Maximum but never beyond, regardless of EnforceBoundaries.
			Value = CoerceValueToBounds(newValue, true);
			SelectCurrentTextBox();
		}

		/// <summary>
		/// Decreases the day value by a day.
		/// </summary>
		private void DecreaseDayValue()
		{
			DateTime newValue;
			DateTime parsedValue = ParseValueString();
			if (parsedValue <= Minimum)
			{
				// Already minimum.
				return;
			}

			// Validate for out of boundary exception
			try
			{
				newValue = parsedValue.AddDays(-1);
			}
			catch (ArgumentOutOfRangeException)
			{
				newValue = Value;
			}

			Value = CoerceValueToBounds(newValue, true);
			SelectCurrentTextBox();
		}

		/// <summary>
		/// Increases the month value by a month.
		/// </summary>
		private void IncreaseMonthValue()
		{
			DateTime newValue;
			DateTime parsedValue = ParseValueString();
			if (parsedValue >= Maximum)
			{
				// Already maximum.
				return;
			}

			// Validate for out of boundary exception
			try
			{
				// AddMonths clamps to the last valid day, e.g. 31.01.2024 plus one month gives
				// 29.02.2024, and a following decrease gives 29.01, not 31.01.
				newValue = parsedValue.AddMonths(1);
			}
			catch (ArgumentOutOfRangeException)
			{
				newValue = Value;
			}

			Value = CoerceValueToBounds(newValue, true);
			SelectCurrentTextBox();
		}

		/// <summary>
		/// Decreases the month value by a month.
		/// </summary>
		private void DecreaseMonthValue()
		{
			DateTime newValue;
			DateTime parsedValue = ParseValueString();
			if (parsedValue <= Minimum)
			{
				// Already minimum.
				return;
			}

			// Validate for out of boundary exception
			try
			{
				newValue = parsedValue.AddMonths(-1);
			}
			catch (ArgumentOutOfRangeException)
			{
				newValue = Value;
			}

			Value = CoerceValueToBounds(newValue, true);
			SelectCurrentTextBox();
		}

		/// <summary>
		/// Increases the year value by a year.
		/// </summary>
		private void IncreaseYearValue()
		{
			DateTime newValue;
			DateTime parsedValue = ParseValueString();
			if (parsedValue >= Maximum)
			{
				// Already maximum.
				return;
			}

			// Validate for out of boundary exception
			try
			{
				// AddYears from 29.02.2024 gives 28.02.2025; the original day is not restored by
				// stepping back.
				newValue = parsedValue.AddYears(1);
			}
			catch (ArgumentOutOfRangeException)
			{
				newValue = Value;
			}

			Value = CoerceValueToBounds(newValue, true);
			SelectCurrentTextBox();
		}

		/// <summary>
		/// Decreases the year value by a year.
		/// </summary>
		private void DecreaseYearValue()
		{
			DateTime newValue;
			DateTime parsedValue = ParseValueString();
			if (parsedValue <= Minimum)
			{
				// Already minimum.
				return;
			}

			// Validate for out of boundary exception
			try
			{
				newValue = parsedValue.AddYears(-1);
			}
			catch (ArgumentOutOfRangeException)
			{
				newValue = Value;
			}

			Value = CoerceValueToBounds(newValue, true);
			SelectCurrentTextBox();
		}

		/// <summary>
		/// Parses the value strings.
		/// </summary>
		/// <returns>The parsed date.</returns>
		private DateTime ParseValueString()
		{
			return ParseValueString(_inputTextBoxDay.Text, _inputTextBoxMonth.Text, _inputTextBoxYear.Text);
		}

		/// <summary>
		/// Parses the value strings.
		/// </summary>
		/// <param name="dayValueString">The string containing the day value.</param>
		/// <param name="monthValueString">The string containing the month value.</param>
		/// <param name="yearValueString">The string containing the year value.</param>
		/// <returns>The parsed date.</returns>
		private DateTime ParseValueString(string dayValueString, string monthValueString, string yearValueString)
		{
			// Starting from the current Value means every failure path below (blank box,
			// unparsable or impossible date such as 31.02) silently keeps the previous date
			// instead of throwing.
			DateTime result = Value;

			// Keep previous value when no values were provided.
			if (string.IsNullOrWhiteSpace(dayValueString) ||
				string.IsNullOrWhiteSpace(monthValueString) ||
				string.IsNullOrWhiteSpace(yearValueString))
			{
				return result;
			}

			// Pad each value with zeroes so we won't get an exception on parse.
			string dayString = dayValueString.Trim().PadLeft(2, '0');
			string monthString = monthValueString.Trim().PadLeft(2, '0');
			string yearString = yearValueString.Trim().PadLeft(4, '0');

			// Try parsing an invariant date: DD.MM.YYYY
			if (DateTime.TryParseExact(
					@$"{dayString}.{monthString}.{yearString}",
					@"dd.MM.yyyy",
					CultureInfo.InvariantCulture,
					DateTimeStyles.None,
					out var parsedValue))
			{
				// Keep the time from the previous value.
				parsedValue = parsedValue.AddHours(result.Hour);
				parsedValue = parsedValue.AddMinutes(result.Minute);
				parsedValue = parsedValue.AddSeconds(result.Second);

				result = parsedValue;
			}

			return result;
		}

		/// <summary>
		/// Gets or sets the maximum possible date.
		/// </summary>
		public DateTime Maximum
		{
			get => (DateTime)GetValue(MaximumProperty);
			set => SetValue(MaximumProperty, value);
		}

		/// <summary>
		/// Event called when <see cref="Maximum"/> property has changed.
		/// </summary>
		/// <param name="element">The dependency object.</param>
		/// <param name="e">The property event arguments.</param>
		private static void OnMaxValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
		{
			if (!(e.NewValue is DateTime newMaximum) || !(element is DateInputBox control))
			{
				return;
			}

			// If the new maximum is lower than the set value, force it to the new maximum.
			if (newMaximum <= control.Value)
			{
				// Lowering Maximum pulls Value down even when EnforceBoundaries is false; raising
				// it never moves Value back up.
				control.Value = newMaximum;
			}
		}

		/// <summary>
		/// Gets or sets the minimum possible date.
		/// </summary>
		public DateTime Minimum
		{
			get => (DateTime)GetValue(MinimumProperty);
			set => SetValue(MinimumProperty, value);
		}

		/// <summary>
		/// Event call when <see cref="Minimum" /> has changed.
		/// </summary>
		/// <param name="element">The dependency object.</param>
		/// <param name="e">The property event arguments.</param>
		private static void OnMinValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
		{
			if (!(e.NewValue is DateTime newMinimum) || !(element is DateInputBox control))
			{
				return;
			}

			// If the new minimum is bigger than the set value, force it to the new minimum.
			if (newMinimum >= control.Value)
			{
				// Raising Minimum pushes Value up the same way, independent of EnforceBoundaries.
				control.Value = newMinimum;
			}
		}

		/// <summary>
		/// Gets or sets the command to be invoked when a user presses the enter key.
		/// </summary>
		public IAsyncCommand EnterCommand
		{
			get => (IAsyncCommand)GetValue(EnterCommandProperty);
			set => SetValue(EnterCommandProperty, value);
		}

		/// <summary>
		/// Gets or sets value indicating whether custom escape behaviours are disabled.
		/// </summary>
		/// <value>
		/// <c>true</c> if custom escape behaviours are disabled; otherwise, <c>false</c>.
		/// </value>
		public bool DisableEscapeBehaviour
		{
			get => (bool)GetValue(DisableEscapeBehaviourProperty);
			set => SetValue(DisableEscapeBehaviourProperty, value);
		}

		/// <summary>
		/// Gets or sets value indicating whether the text box content is selected on focus.
		/// </summary>
		/// <value>
		/// <c>true</c> if the text box content is selected on focus; otherwise, <c>false</c>.
		/// </value>
		public bool SelectContentOnFocus
		{
			get => (bool)GetValue(SelectContentOnFocusProperty);
			set => SetValue(SelectContentOnFocusProperty, value);
		}

		/// <summary>
		/// Handles click on text box.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
		private static void TextBoxOnPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Swallowing the first click into an unfocused box keeps the text box from placing the
			// caret, so the select-all from GotFocus is not replaced by a click position.
			if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
			{
				textBox.Focus();

				// Remove event as we do not want any additional actions.
				e.Handled = true;
			}
		}

		/// <summary>
		/// Selection and focus in textbox.
		/// </summary>
		private void SelectCurrentTextBox()
		{
			if (_inputTextBoxDay != null && _inputTextBoxDay.IsKeyboardFocused)
			{
				// Set the caret index to the end and select all content.
				_inputTextBoxDay.CaretIndex = int.MaxValue;
				_inputTextBoxDay.SelectAll();
			}
			else if (_inputTextBoxMonth != null && _inputTextBoxMonth.IsKeyboardFocused)
			{
				// Set the caret index to the end and select all content.
				_inputTextBoxMonth.CaretIndex = int.MaxValue;
				_inputTextBoxMonth.SelectAll();
			}
			else if (_inputTextBoxYear != null && _inputTextBoxYear.IsKeyboardFocused)
			{
				// Set the caret index to the end and select all content.
				_inputTextBoxYear.CaretIndex = int.MaxValue;
				_inputTextBoxYear.SelectAll();
			}
		}

		/// <summary>
		/// Makes this the focused element and selects its whole contents.
		/// </summary>
		public void FocusAndSelect()
		{
			if (_inputTextBoxDay == null)
			{
				return;
			}

			_inputTextBoxDay.CaretIndex = int.MaxValue;

			// Set the focus and select all content.
			Keyboard.Focus(_inputTextBoxDay);
			_inputTextBoxDay.SelectAll();
		}

		/// <summary>
		/// Select text box content.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		public void SelectContent(object sender, RoutedEventArgs e)
		{
			SelectCurrentTextBox();
		}
	}
}
