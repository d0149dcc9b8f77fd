using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Logging;

namespace Visualization.App.View.Controls;

/// <summary>
/// Provides a grid which uses the <see cref="UIElement.IsMouseOver"/> property to re-raise delayed "OnIsMouseOver"
/// and "OnIsMouseLeft" events (and corresponding commands) that occur after the element has been hovered over for
/// a defined period of time.
/// </summary>
internal class MouseOverObservingGrid : Grid
{
    /// <summary>
    /// Tracks the delayed hover cycle. The state is Init until the first hover, MouseOver or
    /// MouseLeft once settled, and MouseOverTimer or MouseLeftTimer while a delay is pending.
    /// TimerTick acts only in the two timer states.
    /// </summary>
    private enum State
    {
        Init,
        MouseOver,
        MouseOverTimer,
        MouseLeft,
        MouseLeftTimer
    }

    /// <summary>
    /// Starts at Init, the default enum value, so a leave reported before any hover is ignored.
    /// </summary>
    private State _mouseOverState;
    /// <summary>
    /// Created on first use and shared by both directions, so starting one delay cancels the other.
    /// </summary>
    private DispatcherTimer _timer;

    #region Events

    /// <summary>
    /// Both events bubble, so an ancestor can handle them for any grid below it.
    /// </summary>
    private static readonly RoutedEvent OnIsMouseOverDelayedEvent = EventManager.RegisterRoutedEvent("OnIsMouseOverDelayed",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(MouseOverObservingGrid));
    private static readonly RoutedEvent OnIsMouseLeftDelayedEvent = EventManager.RegisterRoutedEvent("OnIsMouseLeftDelayed",
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(MouseOverObservingGrid));


    /// <summary>
    /// The event, that is called when after hovering over for a defined period of time.
    /// </summary>
    public event RoutedEventHandler OnIsMouseOverDelayed
    {
        add => AddHandler(OnIsMouseOverDelayedEvent, value);
        remove => RemoveHandler(OnIsMouseOverDelayedEvent, value);
    }

    private void RaiseOnIsMouseOverEvent()
    {
        var onIsMouseOverEventArgs = new RoutedEventArgs(OnIsMouseOverDelayedEvent);
        RaiseEvent(onIsMouseOverEventArgs);
    }

    /// <summary>
    /// The event, that is called when after no longer hovering over for a defined period of time.
    /// </summary>
    public event RoutedEventHandler OnIsMouseLeftDelayed
    {
        add => AddHandler(OnIsMouseLeftDelayedEvent, value);
        remove => RemoveHandler(OnIsMouseLeftDelayedEvent, value);
    }

    private void RaiseOnIsMouseLeftEvent()
    {
        var onIsMouseLeftEventArgs = new RoutedEventArgs(OnIsMouseLeftDelayedEvent);
        RaiseEvent(onIsMouseLeftEventArgs);
    }

    #endregion

    #region ObserveMouseOver

    /// <summary>
    /// The dependency property, that decides, wheter <see cref="MouseOverObservingGrid"/> should use the
    /// <see cref="UIElement.IsMouseOver"/> property to re-raise delayed events and update the
    /// <see cref="IsMouseOverDelayed"/> property.
    /// </summary>
    public static readonly DependencyProperty ObserveMouseOverProperty = DependencyProperty.RegisterAttached("ObserveMouseOver",
        typeof(bool),
        typeof(MouseOverObservingGrid),
        new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Sets the ObserveMouseOver dependency property (see <see cref="ObserveMouseOverProperty"/>).
    /// </summary>
    /// <param name="element">The <see cref="DependencyObject"/>, that ObserveMouseOver should be attached to.</param>
    /// <param name="value">The new value of the <see cref="ObserveMouseOverProperty"/>.</param>
    public static void SetObserveMouseOver(DependencyObject element, bool value)
    {
        element?.SetValue(ObserveMouseOverProperty, value);
    }

    /// <summary>
    /// Gets the value of the ObserveMouseOver dependency property (see <see cref="ObserveMouseOverProperty"/>).
    /// </summary>
    /// <param name="element">The <see cref="DependencyObject"/>, to get the ObserveMouseOver value from.</param>
    /// <returns>The value of the <see cref="ObserveMouseOverProperty"/>.</returns>
    public static bool GetObserveMouseOver(DependencyObject element)
    {
        if (element is null)
        {
            // A null element reads as false, although the registered default is true.
            return false;
        }
            
        return (bool)element.GetValue(ObserveMouseOverProperty);
    }

    /// <summary>
    /// Gets or sets, whether the element should use the <see cref="UIElement.IsMouseOver"/> property to re-raise
    /// delayed events and update the <see cref="IsMouseOverDelayed"/> property.
    /// </summary>
    public bool ObserveMouseOver
    {
        get => (bool)GetValue(ObserveMouseOverProperty);
        set => SetValue(ObserveMouseOverProperty, value);
    }

    #endregion

    #region MouseOverDelay

    /// <summary>
    /// The dependency property, that decides, how long (in milliseconds) to wait after starting to hover over the
    /// <see cref="MouseOverObservingGrid"/> with the mouse.
    /// </summary>
    public static readonly DependencyProperty MouseOverDelayProperty = DependencyProperty.RegisterAttached("MouseOverDelay",
        typeof(int),
        typeof(MouseOverObservingGrid),
        new FrameworkPropertyMetadata(0));

    /// <summary>
    /// Sets the MouseOverDelay dependency property (see <see cref="MouseOverDelayProperty"/>).
    /// </summary>
    /// <param name="element">The DependencyObject, that MouseOverDelay should be attached to.</param>
    /// <param name="value">The new value of the <see cref="MouseOverDelayProperty"/></param>
    public static void SetMouseOverDelay(DependencyObject element, int value)
    {
        element?.SetValue(MouseOverDelayProperty, value);
    }

    /// <summary>
    /// Gets the value of the MouseOverDelay dependency property (see <see cref="MouseOverDelayProperty"/>).
    /// </summary>
    /// <param name="element">The DependencyObject, to get the MouseOverDelay value from.</param>
    /// <returns>The value of the <see cref="MouseOverDelayProperty"/>.</returns>
    public static int GetMouseOverDelay(DependencyObject element)
    {
        if (element is null)
        {
            // A null element reads as 0, which means no delay.
            return 0;
        }

        return (int)element.GetValue(MouseOverDelayProperty);
    }

    /// <summary>
    /// Gets or sets, how long (in milliseconds) to wait after starting to hover over the
    /// <see cref="MouseOverObservingGrid"/> with the mouse.
    /// </summary>
    public int MouseOverDelay
    {
        get => (int)GetValue(MouseOverDelayProperty);
        set => SetValue(MouseOverDelayProperty, value);
    }

    #endregion

    #region MouseLeaveDelay

    /// <summary>
    /// The dependency property, that decides, how long (in milliseconds) to wait after starting no longer to hover
    /// over the <see cref="MouseOverObservingGrid"/> with the mouse.
    /// </summary>
    public static readonly DependencyProperty MouseLeaveDelayProperty = DependencyProperty.RegisterAttached("MouseLeaveDelay",
        typeof(int),
        typeof(MouseOverObservingGrid),
        new FrameworkPropertyMetadata(0));

    /// <summary>
    /// Sets the MouseLeaveDelay dependency property (see <see cref="MouseLeaveDelayProperty"/>).
    /// </summary>
    /// <param name="element">The DependencyObject, that MouseLeaveDelay should be attached to.</param>
    /// <param name="value">The new value of the <see cref="MouseLeaveDelayProperty"/>.</param>
    public static void SetMouseLeaveDelay(DependencyObject element, int value)
    {
        element?.SetValue(MouseLeaveDelayProperty, value);
    }

    /// <summary>
    /// Gets the value of the MouseLeaveDelay dependency property (see <see cref="MouseLeaveDelayProperty"/>).
    /// </summary>
    /// <param name="element">The DependencyObject, to get the MouseLeaveDelay value from.</param>
    /// <returns>The value of the <see cref="MouseLeaveDelayProperty"/>.</returns>
    public static int GetMouseLeaveDelay(DependencyObject element)
    {
        if (element is null)
        {
            return 0;
        }

        return (int)element.GetValue(MouseLeaveDelayProperty);
    }

    /// <summary>
    /// Gets or sets, how long (in milliseconds) to wait after starting no longer to hover over the
    /// <see cref="MouseOverObservingGrid"/> with the mouse.
    /// </summary>
    public int MouseLeaveDelay
    {
        get => (int)GetValue(MouseLeaveDelayProperty);
        set => SetValue(MouseLeaveDelayProperty, value);
    }

    #endregion

    #region IsMouseOverDelayed

    /// <summary>
    /// Read-only: only this class and its subclasses can set the value through the key, and
    /// bindings can only read it.
    /// </summary>
    private static readonly DependencyPropertyKey IsMouseOverDelayedPropertyKey = DependencyProperty.RegisterReadOnly("IsMouseOverDelayed",
        typeof(bool),
        typeof(MouseOverObservingGrid),
        new FrameworkPropertyMetadata(false));

    /// <summary>
    /// The dependency property indicating, if the mouse is currently (after a period of delay) hovering over the
    /// <see cref="MouseOverObservingGrid"/>.
    /// </summary>
    public static readonly DependencyProperty IsMouseOverDelayedProperty = IsMouseOverDelayedPropertyKey.DependencyProperty;

    /// <summary>
    /// Gets a value indicating, whether the mouse is currently (after a delay) hovering over this
    /// <see cref="MouseOverObservingGrid"/>.
    /// </summary>
    public bool IsMouseOverDelayed
    {
        get => (bool)GetValue(IsMouseOverDelayedProperty);
        protected set => SetValue(IsMouseOverDelayedPropertyKey, value);
    }

    #endregion

    #region OnIsMouseOverDelayedCommand

    /// <summary>
    /// The dependency property, to which a <see cref="ICommand"/> instance could be bound, that already handles the
    /// situation of mouse hovering (delayed) in a specific way.
    /// </summary>
    public static readonly DependencyProperty OnIsMouseOverDelayedCommandProperty = DependencyProperty.RegisterAttached("OnIsMouseOverDelayedCommand",
        typeof(ICommand),
        typeof(MouseOverObservingGrid),
        new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Sets the OnIsMouseOverDelayedCommand dependency propertey (see <see cref="OnIsMouseOverDelayedCommandProperty"/>).
    /// </summary>
    /// <param name="element">The <see cref="DependencyObject"/>, that OnIsMouseOverDelayedCommand should be attached to.</param>
    /// <param name="value">The new value of the <see cref="OnIsMouseOverDelayedCommandProperty"/>.</param>
    public static void SetOnIsMouseOverDelayedCommand(DependencyObject element, ICommand value)
    {
        element?.SetValue(OnIsMouseOverDelayedCommandProperty, value);
    }

    /// <summary>
    /// Gets the value of the OnIsMouseOverDelayedCommand dependency property (see <see cref="OnIsMouseOverDelayedCommandProperty"/>).
    /// </summary>
    /// <param name="element">The <see cref="DependencyObject"/>, to get the OnIsMouseOverDelayedCommand value from.</param>
    /// <returns>The value of the <see cref="OnIsMouseOverDelayedCommandProperty"/>.</returns>
    public static ICommand GetOnIsMouseOverDelayedCommand(DependencyObject element)
    {
        return (ICommand)element?.GetValue(OnIsMouseOverDelayedCommandProperty);
    }

    /// <summary>
    /// Gets or sets a <see cref="ICommand"/> instance, that already handles the situation of mouse hovering
    /// (delayed) in a specific way.
    /// </summary>
    public ICommand OnIsMouseOverDelayedCommand
    {
        get => (ICommand)GetValue(OnIsMouseOverDelayedCommandProperty);
        set => SetValue(OnIsMouseOverDelayedCommandProperty, value);
    }

    #endregion

    #region OnIsMouseLeftDelayedCommand

    /// <summary>
    /// The dependency property, to which a <see cref="ICommand"/> instance could be bound, that already handles the
    /// situation of the mouse no longer hovering (delayed) in a specific way.
    /// </summary>
    public static readonly DependencyProperty OnIsMouseLeftDelayedCommandProperty = DependencyProperty.RegisterAttached("OnIsMouseLeftDelayedCommand",
        typeof(ICommand), 
        typeof(MouseOverObservingGrid), 
        new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Sets the OnIsMouseLeftDelayedCommand dependency property (see <see cref="OnIsMouseLeftDelayedCommandProperty"/>).
    /// </summary>
    /// <param name="element">The <see cref="DependencyObject"/>, that OnIsMouseLeftDelayedCommand should be attached to.</param>
    /// <param name="value">The new value of the <see cref="OnIsMouseLeftDelayedCommandProperty"/>.</param>
    public static void SetOnIsMouseLeftDelayedCommand(DependencyObject element, ICommand value)
    {
        element?.SetValue(OnIsMouseLeftDelayedCommandProperty, value);
    }

    /// <summary>
    /// Gets the value of the OnIsMouseLeftDelayedCommand dependency property (see <see cref="OnIsMouseLeftDelayedCommandProperty"/>).
    /// </summary>
    /// <param name="element">The <see cref="DependencyObject"/>, to get the OnIsMouseLeftDelayedCommand value from.</param>
    /// <returns>The value of the <see cref="OnIsMouseLeftDelayedCommandProperty"/>.</returns>
    public static ICommand GetOnIsMouseLeftDelayedCommand(DependencyObject element)
    {
        return (ICommand)element?.GetValue(OnIsMouseLeftDelayedCommandProperty);
    }

    /// <summary>
    /// Gets or sets a <see cref="ICommand"/> instance, that already handles the situation of the mouse no longer
    /// hovering (delayed) in a specific way.
    /// </summary>
    public ICommand OnIsMouseLeftDelayedCommand
    {
        get => (ICommand)GetValue(OnIsMouseLeftDelayedCommandProperty);
        set => SetValue(OnIsMouseLeftDelayedCommandProperty, value);
    }

    #endregion

    /// <summary>
    /// Observing IsMouseOver is deferred until the control is loaded.
    /// </summary>
    public MouseOverObservingGrid()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var isMouseOverDependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(IsMouseOverProperty, typeof(FrameworkElement));
        isMouseOverDependencyPropertyDescriptor.RemoveValueChanged(this, OnIsMouseOverChanged);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Observed through a property descriptor, so every change of the read-only IsMouseOver
        // reaches OnIsMouseOverChanged.
        var isMouseOverDependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(IsMouseOverProperty, typeof(FrameworkElement));
        isMouseOverDependencyPropertyDescriptor.RemoveValueChanged(this, OnIsMouseOverChanged);
        isMouseOverDependencyPropertyDescriptor.AddValueChanged(this, OnIsMouseOverChanged);
    }

    /// <summary>
    /// Runs on each IsMouseOver change. Entering either settles at once or starts the over delay,
    /// and leaving either settles at once or starts the leave delay. Moving back while a delay is
    /// pending cancels that delay.
    /// </summary>
    private void OnIsMouseOverChanged(object sender, EventArgs e)
    {
        var isMouseOver = IsMouseOver;
        if (isMouseOver == false && _mouseOverState == State.Init)
        {
                // mouse left on initialization - dont do anything here
            return;
        }

        var observeMouseOver = ObserveMouseOver;

            // mouse just hovering over
        if (isMouseOver)
        {
                // do nothing, if the element should not observe its mouseover state
            if (observeMouseOver == false)
            {
                return;
            }

            // Values of zero or below mean no delay.
            var mouseOverDelay = MouseOverDelay;
                // if no delay or mouse left while timer was running...
            if (mouseOverDelay <= 0 || _mouseOverState == State.MouseLeftTimer)
            {
                // Here the pointer came back before the leave delay ran out. IsMouseOverDelayed is
                // still true, so SetMouseOver raises nothing. Example: with MouseLeaveDelay 500,
                // leaving at 0 ms and returning at 200 ms raises no events.
                _timer?.Stop();
                    // ... set mouse over
                SetMouseOver(true);
            }
            else
            {
                    // start timer otherwise
                _mouseOverState = State.MouseOverTimer;
                // The state is set before the timer starts because TimerTick ignores ticks outside
                // the timer states.
                ConfigureAndStartTimer(mouseOverDelay);
            }
        }
            // mouse just left the element
        else
        {
                // no need to do anything, if the element did not observe its mouseover state and this is not delayed
            if (observeMouseOver == false && IsMouseOverDelayed == false)
            {
                // If ObserveMouseOver is false but IsMouseOverDelayed is still true, the leave is
                // still handled so the flag can return to false.
                return;
            }

            var mouseLeaveDelay = MouseLeaveDelay;
                // if no delay or mouse over while timer was running...
            if (mouseLeaveDelay <= 0 || _mouseOverState == State.MouseOverTimer)
            {
                // Leaving while the over delay is pending cancels it. IsMouseOverDelayed is still
                // false, so SetMouseOver only updates the state and raises nothing.
                _timer?.Stop();
                    // ... set mouse left
                SetMouseOver(false);
            }
            else
            {
                    // start timer otherwise
                _mouseOverState = State.MouseLeftTimer;
                ConfigureAndStartTimer(mouseLeaveDelay);
            }
        }
    }

    /// <summary>
    /// Runs on the dispatcher thread once per interval. It settles to wherever the pointer is at
    /// that moment, not to the direction that started the timer.
    /// </summary>
    private void TimerTick(object sender, EventArgs e)
    {
        // Ignores ticks that arrive after the state was already settled by OnIsMouseOverChanged.
        if (_mouseOverState != State.MouseOverTimer && _mouseOverState != State.MouseLeftTimer)
        {
            return;
        }

        var isMouseOver = IsMouseOver;

            // stop timer, unless the mouse is over again while waiting for mouse left without observing mouseover...
        if (!(isMouseOver && _mouseOverState == State.MouseLeftTimer && ObserveMouseOver == false))
        {
            // The timer is left running only when the pointer came back while a leave was pending
            // and ObserveMouseOver is false. SetMouseOver then sets the state to MouseOver, so
            // later ticks return at the guard above.
            _timer.Stop();
        }

            // ... and set mouse over/left in any case
        SetMouseOver(isMouseOver);
    }

    /// <summary>
    /// The interval is in milliseconds, so 750 gives a 0.75 s wait. Restarting replaces any pending
    /// delay in either direction.
    /// </summary>
    private void ConfigureAndStartTimer(int interval)
    {
        if (_timer is null)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Input);
            _timer.Tick += TimerTick;
        }
        else
        {
                // restart the timer, if it is still running
            _timer.Stop();
        }

        _timer.Interval = TimeSpan.FromMilliseconds(interval);
        _timer.Start();
    }

    /// <summary>
    /// Always records the settled state, but raises the event and runs the command only when
    /// IsMouseOverDelayed actually changes. The flag is set first, so event handlers and the
    /// command already see the new value.
    /// </summary>
    private void SetMouseOver(bool isOver)
    {
        _mouseOverState = isOver ? State.MouseOver : State.MouseLeft;
            // no need to do anything, if this state (isOver) is already set
        if (IsMouseOverDelayed == isOver)
        {
            return;
        }

        IsMouseOverDelayed = isOver;

            // proceed setting mouseover/mouseleft with event and command raising
        
        if (isOver)
        {
            RaiseOnIsMouseOverEvent();
        }
        else
        {
            RaiseOnIsMouseLeftEvent();
        }

        // The command receives the new flag value as its parameter, and CanExecute is not
        // consulted.
        var command = isOver ? OnIsMouseOverDelayedCommand : OnIsMouseLeftDelayedCommand;
        if (command is null)
        {
            return;
        }
        // Only exceptions from the command are caught and logged. Exceptions thrown by routed
        // event handlers propagate to the caller.
        try
        {
            command.Execute(isOver);
        }
        catch (Exception ex)
        {
            Logger.Default().Error("[MouseOverObservingGrid.SetMouseOver] An exception occurred.", ex);
        }
    }
}
