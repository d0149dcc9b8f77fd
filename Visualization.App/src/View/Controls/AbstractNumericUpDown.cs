using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZENROVEX.MVVM;
using Command = ZENROVEX.MVVM.Command;
using Logging;

namespace Visualization.App.View.Controls;

/// <summary>
/// Abstract base class for an UpDown.
/// </summary>
/// <typeparam name="T">The type of numeric value.</typeparam>
[TemplatePart(Name = "PART_InputTextBox", Type = typeof(TextBox))]
[TemplatePart(Name = "PART_CaretUp", Type = typeof(RepeatButton))]
[TemplatePart(Name = "PART_CaretDown", Type = typeof(RepeatButton))]
public abstract partial class AbstractNumericUpDown<T> : Control where T : struct, INumber<T>, IMinMaxValue<T>
{
    #region Dependency Properties

    /// <summary>
    /// The dependency property to decide, if the setter of <see cref="Value"/> should enforce boundaries checking when a new value is set.
    /// </summary>
    public static readonly DependencyProperty EnforceBoundariesProperty = DependencyProperty.RegisterAttached("EnforceBoundaries",
        typeof(bool),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(true));

    /// <summary>
    /// The dependency property representing the step width increased or decreased by IncreaseValue or DecreaseValue.
    /// </summary>
    public static readonly DependencyProperty StepWidthProperty = DependencyProperty.RegisterAttached("StepWidth",
        typeof(T),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(T.One));

    /// <summary>
    /// The dependency property representing the current value of this <see cref="AbstractNumericUpDown{T}"/> instance. This can be
    /// two-way bound to a dependency property in a user control.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached("Value",
        typeof(T),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(default(T), null, CoerceValue) { BindsTwoWayByDefault = true });

    /// <summary>
    /// The dependency property representing the upper bound of the value.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum),
        typeof(T),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(T.MaxValue, null, CoerceMaxValue));

    /// <summary>
    /// The dependency property representing the lower bound of the value.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum),
        typeof(T),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(T.MinValue, null, CoerceMinValue));

    /// <summary>
    /// The property representing the minimum width of the input textbox. -1 indicates no limit.
    /// </summary>
    public static readonly DependencyProperty MinimumInputFieldWidthProperty = DependencyProperty.Register(nameof(MinimumInputFieldWidth),
        typeof(double),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(-1.0));

    /// <summary>
    /// The property representing the maximum width of the input textbox. -1 indicates no limit.
    /// </summary>
    public static readonly DependencyProperty MaximumInputFieldWidthProperty = DependencyProperty.Register(nameof(MaximumInputFieldWidth),
        typeof(double), typeof(AbstractNumericUpDown<T>), new FrameworkPropertyMetadata(double.PositiveInfinity));

    /// <summary>
    /// The dependency property representing the content of the element appended to the right of the value string.
    /// </summary>
    public static readonly DependencyProperty SuffixContentProperty = DependencyProperty.RegisterAttached("SuffixContent",
        typeof(object),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(null));

    /// <summary>
    /// The dependency property representing the <see cref="Command.IAsyncCommand"/> executed when Enter is pressed causing the value
    /// in the textbox to be parsed to <see cref="Value"/>.
    /// </summary>
    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute", Justification = "Serializationinfo will definitely be non-null, so GetValue call won't throw.")]
    public static readonly DependencyProperty EnterCommandProperty = DependencyProperty.RegisterAttached("EnterCommand",
        typeof(Command.IAsyncCommand),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Represents a property which controls the reversal of value when pressing Escape while editing the value. Set to true to prevent reverting to the original value when pressing Escape.
    /// </summary>
    public static readonly DependencyProperty DisableEscapeBehaviourProperty = DependencyProperty.RegisterAttached("DisableEscapeBehaviour",
        typeof(bool),
        typeof(AbstractNumericUpDown<T>),
        new FrameworkPropertyMetadata(false));

    /// <summary>
    /// The property representing whether selecting the input text box content or not when gaining focus.
    /// </summary>
    public static readonly DependencyProperty SelectContentOnFocusProperty = DependencyProperty.Register(nameof(SelectContentOnFocus),
        typeof(bool),
        typeof(AbstractNumericUpDown<T>),
        new PropertyMetadata(default(bool)));

    #endregion

    #region Fields

    /// <summary>
    /// The commands are per instance, so the bindings of one control never handle commands routed
    /// from another control's buttons or keys.
    /// </summary>
    private readonly RoutedUICommand _increaseValueCommand = new("Increase the value by one step.", "IncreaseValueCommand", typeof(AbstractNumericUpDown<T>));
    private readonly RoutedUICommand _decreaseValueCommand = new("Decrease the value by one step.", "DecreaseValueCommand", typeof(AbstractNumericUpDown<T>));
    private readonly RoutedUICommand _updateValueStringCommand = new("Update the string representation of the value.", "UpdateValueStringCommand", typeof(AbstractNumericUpDown<T>));
    private readonly RoutedUICommand _cancelPendingChangesCommand = new("Cancel the current input.", "CancelPendingChangesCommand", typeof(AbstractNumericUpDown<T>));

    /// <summary>
    /// Filled from the template. Any of them may be null when the template omits that part, and the
    /// setup methods check for this.
    /// </summary>
    private TextBox _inputTextBox;
    private RepeatButton _caretUp;
    private RepeatButton _caretDown;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="AbstractNumericUpDown{T}"/> class.
    /// </summary>
    protected AbstractNumericUpDown()
    {
    }

    #endregion

    #region Methods

    /// <summary>
    /// Abstract property, that should implement decimal count configurations.
    /// </summary>
    public abstract int DecimalsToShow { get; set; }

    /// <inheritdoc />
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Re-evaluates Value every time the control is loaded. This is the same update
        // NumericUpDown triggers when DecimalsToShow changes.
        Loaded += (_, _) => InvalidateProperty(ValueProperty);
    }

    /// <inheritdoc />
    protected override void OnGotFocus(RoutedEventArgs e)
    {
            // Forward focus to the input text box.
        _inputTextBox?.Focus();
        base.OnGotFocus(e);
    }

    /// <summary>
    /// Sets up commands and key bindings.
    /// </summary>
    private void SetupCommands()
    {
            // Wire the command bindings of the buttons directly to call the command bindings.
        if (_caretDown is not null)
        {
            // A RepeatButton keeps firing while held, and each firing routes the command up to the
            // bindings added on this control.
            _caretDown.Command = _decreaseValueCommand;
        }
        if (_caretUp is not null)
        {
            _caretUp.Command = _increaseValueCommand;
        }

        // The bindings live on the control itself, so commands from both the caret buttons and the
        // text box key bindings reach them.
        CommandBindings.Add(new CommandBinding(_increaseValueCommand, (_, _) => IncreaseValue()));
        CommandBindings.Add(new CommandBinding(_decreaseValueCommand, (_, _) => DecreaseValue()));
        CommandBindings.Add(new CommandBinding(_updateValueStringCommand, (_, _) =>
        {
            if (_inputTextBox is null)
            {
                return;
            }

            // Unparsable text falls back to the current Value, so pressing Enter on bad input
            // keeps the previous value.
            var result = ParseValueString(_inputTextBox.Text);
            CoerceValueToBounds(ref result);
            Value = result;
            _inputTextBox.CaretIndex = _inputTextBox.Text.Length;
            // With an EnterCommand set, focus stays in the box. Without one, focus moves on and
            // the LostFocus handler parses the text a second time.
            if (EnterCommand != null)
            {
                EnterCommand.Execute(null);
            }
            else
            {
                FocusNavigationDirection direction = FocusNavigationDirection.Next;
                TraversalRequest request = new TraversalRequest(direction);
                if (Keyboard.FocusedElement is UIElement elementWithFocus)
                {
                    elementWithFocus.MoveFocus(request);
                }
            }
        }));
        CommandBindings.Add(new CommandBinding(_cancelPendingChangesCommand, (_, _) =>
        {
            if (_inputTextBox is null)
            {
                return;
            }

            // Undo reverts only the text box's most recent undo unit. The restored text reaches
            // Value through TextChanged, and again through LostFocus when focus moves on.
            _inputTextBox.Undo();
            FocusNavigationDirection direction = FocusNavigationDirection.Next;
            TraversalRequest request = new TraversalRequest(direction);
            if (Keyboard.FocusedElement is UIElement elementWithFocus)
            {
                elementWithFocus.MoveFocus(request);
            }
        }));

        if (_inputTextBox is not null)
        {
            // Bound on the text box, so Up and Down step the value while the box has focus.
            _inputTextBox.InputBindings.Add(new KeyBinding(_increaseValueCommand, new KeyGesture(Key.Up)));
            _inputTextBox.InputBindings.Add(new KeyBinding(_decreaseValueCommand, new KeyGesture(Key.Down)));
            _inputTextBox.InputBindings.Add(new KeyBinding(_updateValueStringCommand, new KeyGesture(Key.Enter)));
            // Read only once, here. Later changes to DisableEscapeBehaviour do not add or remove
            // the Escape binding.
            if (DisableEscapeBehaviour == false)
            {
                _inputTextBox.InputBindings.Add(new KeyBinding(_cancelPendingChangesCommand, new KeyGesture(Key.Escape)));
            }
        }
    }

    /// <summary>
    /// Setup event handlers.
    /// </summary>
    private void SetupEvents()
    {
        if (_inputTextBox is not null)
        {
            // Commits on leaving the box, using the same parse-and-bound steps as Enter.
            // Unparsable text keeps the current Value.
            _inputTextBox.LostFocus += (_, _) =>
            {
                var result = ParseValueString(_inputTextBox.Text);
                CoerceValueToBounds(ref result);
                Value = result;
            };
            _inputTextBox.TextChanged += (_, _) =>
            {
                // Only parsable text is committed while typing, so intermediate input that fails
                // to parse leaves Value unchanged.
                if (TryParseValueString(_inputTextBox.Text, out var result))
                {
                    CoerceValueToBounds(ref result);
                    Value = result;
                }
            };
        }
        // Steps once per wheel event whatever its magnitude. A Delta of 120 or 240 both step once,
        // and a Delta of 0 does nothing.
        MouseWheel += (_, args) =>
        {
            if (args.Delta > 0)
            {
                IncreaseValue();
            }
            else if (args.Delta < 0)
            {
                DecreaseValue();
            }
        };
    }

    /// <summary>
    /// Gets or sets a value indicating whether the UpDown enforces the boundaries of <see cref="Minimum"/> and <see cref="Maximum"/>.
    /// </summary>
    public bool EnforceBoundaries
    {
        get => (bool)GetValue(EnforceBoundariesProperty);
        set => SetValue(EnforceBoundariesProperty, value);
    }

    /// <summary>
    /// Gets or sets the step width by which <see cref="Value"/> is increased or decreased when stepping up or down.
    /// </summary>
    public T StepWidth
    {
        get => (T)GetValue(StepWidthProperty);
        set => SetValue(StepWidthProperty, value);
    }

    /// <summary>
    /// Gets or sets the numeric value represented and edited by this <see cref="NumericUpDown"/>.
    /// </summary>
    public T Value
    {
        get => (T)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Returns the current Value instead of failing when the text does not parse.
    /// </summary>
    private T ParseValueString(string valueString)
    {
        if (TryParseValueString(valueString, out var result))
        {
            return result;
        }
            return Value;
    }

    /// <summary>
    /// Gets or sets the upper boundary of the value.
    /// </summary>
    public T Maximum
    {
        get => (T)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// Returns the value as given. It is not compared with Minimum, so neither bound is adjusted
    /// against the other.
    /// </summary>
    private static object CoerceMaxValue(DependencyObject element, object baseValue) => (T)baseValue;

        /// <summary>
        /// Gets or sets the lower boundary of the value.
        /// </summary>
    public T Minimum
    {
        get => (T)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    /// <summary>
    /// Like CoerceMaxValue, returns the value as given without comparing it to Maximum.
    /// </summary>
    private static object CoerceMinValue(DependencyObject element, object baseValue) => (T)baseValue;

    /// <summary>
    /// Gets or sets the minimum width of the textbox containing the input.
    /// </summary>
    public double MinimumInputFieldWidth
    {
        get => (double)GetValue(MinimumInputFieldWidthProperty);
        set => SetValue(MinimumInputFieldWidthProperty, value);
    }

    /// <summary>
    /// Gets or sets the maximum width of the textbox containing the input.
    /// </summary>
    public double MaximumInputFieldWidth
    {
        get => (double)GetValue(MaximumInputFieldWidthProperty);
        set => SetValue(MaximumInputFieldWidthProperty, value);
    }

    /// <summary>
    /// Gets or sets the content of the element appended to the textual representation of the value.
    /// </summary>
    public object SuffixContent
    {
        get => GetValue(SuffixContentProperty);
        set => SetValue(SuffixContentProperty, value);
    }

    /// <summary>
    /// Gets or sets the <see cref="Command.IAsyncCommand"/> executed when Enter is pressed causing the value in the textbox to be parsed to <see cref="Value"/>.
    /// </summary>
    public Command.IAsyncCommand EnterCommand
    {
        get => (Command.IAsyncCommand)GetValue(EnterCommandProperty);
        set => SetValue(EnterCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to disable the reversal of value when pressing Escape while editing the value.
    /// </summary>
    public bool DisableEscapeBehaviour
    {
        get => (bool)GetValue(DisableEscapeBehaviourProperty);
        set => SetValue(DisableEscapeBehaviourProperty, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to select the content of the input textbox when gaining focus.
    /// </summary>
    [DefaultValue(false)]
    public bool SelectContentOnFocus
    {
        get => (bool)GetValue(SelectContentOnFocusProperty);
        set => SetValue(SelectContentOnFocusProperty, value);
    }

    /// <summary>
    /// Places the caret into the <see cref="NumericUpDown"/> and selects any content.
    /// </summary>
    public void FocusAndSelect()
    {
        if (_inputTextBox is null)
        {
            return;
        }

        _inputTextBox.CaretIndex = int.MaxValue;
        Keyboard.Focus(_inputTextBox);
        _inputTextBox.SelectAll();
    }

    /// <summary>
    /// Selects the content of the input textbox.
    /// </summary>
    public void SelectContent(object sender, RoutedEventArgs e)
    {
        // Has the routed event handler signature, so it can be wired directly to an event such as
        // GotFocus. It does nothing before the template supplies the text box.
        _inputTextBox?.SelectAll();
    }

    #endregion
}
