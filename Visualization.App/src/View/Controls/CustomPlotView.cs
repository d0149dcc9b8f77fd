/*
 * Wraps an OxyPlot WPF view so that its default input bindings are replaced by a fixed set of pan,
 * zoom, axis-reset and hover-tracker bindings, and so that zoom and pan report activity through
 * IsUserInteracting. Each wrapped command runs the real OxyPlot command and then restarts a
 * one-second timer that clears the flag again, while mouse drags hold the flag until the drag
 * ends. Mouse moves from the current model are sampled on a background pipeline and handed back to
 * the UI thread, where zoom on the first axis is switched on only while the pointer is over its
 * axis strip. Loaded, Unloaded and changes to Model or IsUserInteractionEnabled create, rebind and
 * release these pieces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Common;
using Common.Util;
using log4net;
using Logging;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.SkiaSharp.Wpf;
using Visualization.App.View.SubContent.TrendSystem.Tracker;

namespace Visualization.App.View.Controls;

/// <summary>
/// Our own subclass of PlotView, so we can intercept things and only set up our own global shortcuts
/// for the axis reset as well as an event for hover mouse events (<see cref="OnMouseMoved"/>)
/// </summary>
internal sealed class CustomPlotView : PlotView, IDisposable
{
    private const int IS_USER_INTERACTING_RESET_TIMEOUT_MS = 1000;
    private const int MOUSE_MOVE_THROTTLE_MS = 250;
    /// <summary>
    /// Range the first axis is restored to by Ctrl+Y in OnResetAxisDelegate.
    /// </summary>
    private const double Y_AXIS_DEFAULT_LOW = -10d;
    private const double Y_AXIS_DEFAULT_HIGH = 110d;
    private const bool DEFAULT_VALUE_IS_USER_INTERACTION_ENABLED = true;
    /// <summary>
    /// Defaults to false; set to true by any wrapped command and back to false by the reset timer,
    /// so bindings can watch it to tell user-driven changes from programmatic ones.
    /// </summary>
    public static readonly DependencyProperty IsUserInteractingProperty =
        DependencyProperty.RegisterAttached(
            nameof(IsUserInteracting),
            typeof(bool),
            typeof(CustomPlotView),
            new FrameworkPropertyMetadata(false)
        );

    /// <summary>
    /// Defaults to true; switching it rebinds the controller and creates or releases the timer and
    /// mouse-move pipeline.
    /// </summary>
    public static readonly DependencyProperty IsUserInteractionEnabledProperty = DependencyProperty.Register(
        nameof(IsUserInteractionEnabled),
        typeof(bool),
        typeof(CustomPlotView),
        new FrameworkPropertyMetadata(DEFAULT_VALUE_IS_USER_INTERACTION_ENABLED)
        {
            PropertyChangedCallback = OnIsUserInteractionEnabledPropertyChanged,
        }
    );

    /// <summary>
    /// Private mirror of Model, bound one-way on Loaded, so that a model swap raises
    /// CurrentPlotModelChanged and the MouseMove handler moves to the new model.
    /// </summary>
    private static readonly DependencyProperty CurrentPlotModelProperty = DependencyProperty.Register(
        nameof(CurrentPlotModel),
        typeof(PlotModel),
        typeof(CustomPlotView),
        new PropertyMetadata(null, CurrentPlotModelChanged)
    );

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Seems wrong")]
    private DispatcherTimer _isUserInteractingResetTimer;

    private Subject<OxyMouseEventArgs> _mouseMoveSubject;
    private IDisposable _mouseMoveSubscription;
    private bool _isMouseDown;

    public bool IsUserInteracting
    {
        get => (bool)GetValue(IsUserInteractingProperty);
        set => SetValue(IsUserInteractingProperty, value);
    }

    public bool IsUserInteractionEnabled
    {
        get
        {
            return (bool)GetValue(IsUserInteractionEnabledProperty);
        }
        set => SetValue(IsUserInteractionEnabledProperty, value);
    }

    private static void OnIsUserInteractionEnabledPropertyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e
    )
    {
        if (e.OldValue.Equals(e.NewValue))
        {
            return;
        }

        if (e.NewValue is not bool isEnabled)
        {
            return;
        }

        if (d is not CustomPlotView actualCustomPlotView)
        {
            return;
        }

        // ActualController can still be null before the template is applied; the Loaded handler
        // then applies the bindings instead.
        IPlotController actualController = actualCustomPlotView.ActualController;
        if (actualController != null)
        {
            actualCustomPlotView.CustomizeInputBindings(actualController, isEnabled);
        }

        if (isEnabled)
        {
            actualCustomPlotView.EnsureTimerAndSubjects();
        }
        else
        {
            actualCustomPlotView.CleanupTimerAndSubjects();
        }
    }

    private PlotModel CurrentPlotModel
    {
        get => (PlotModel)GetValue(CurrentPlotModelProperty);
        set => SetValue(CurrentPlotModelProperty, value);
    }

    private static void CurrentPlotModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CustomPlotView customPlotView)
        {
            return;
        }

        // Detach from the old model before attaching to the new one so a replaced model no longer
        // feeds the mouse-move pipeline.
        customPlotView.SubscribeToPlotModelEvents(e.OldValue as PlotModel, false);
        customPlotView.SubscribeToPlotModelEvents(e.NewValue as PlotModel, true);

        // Do not set up if the new plot model is null
        if (e.NewValue is null)
        {
            // Without a model there are no mouse moves to sample, so the timer and pipeline are
            // released until a model arrives again.
            customPlotView.CleanupTimerAndSubjects();
            return;
        }

        if (customPlotView.IsUserInteractionEnabled)
        {
            customPlotView.EnsureTimerAndSubjects();
        }
    }

    public CustomPlotView()
    {
        Loaded += (_, _) =>
        {
            // Binding with Source set to this copies Model at once, so CurrentPlotModelChanged
            // runs here when a model is already set and subscribes to it.
            SetBinding(
                CurrentPlotModelProperty,
                new Binding(nameof(Model))
                {
                    Source = this,
                    Mode = BindingMode.OneWay,
                }
            );

            var isUserInteractionEnabled = IsUserInteractionEnabled;
            if (isUserInteractionEnabled)
            {
                // EnsureTimerAndSubjects only creates what is missing, so calling it after the
                // binding may already have done so is harmless.
                EnsureTimerAndSubjects();
            }

            CustomizeInputBindings(ActualController, isUserInteractionEnabled);
        };

        Unloaded += (_, _) =>
        {
            // Clearing the binding returns CurrentPlotModel to its null default, which runs
            // CurrentPlotModelChanged for the old model before the explicit cleanup steps below.
            BindingOperations.ClearBinding(this, CurrentPlotModelProperty);
            CleanupTimerAndSubjects();
            SubscribeToPlotModelEvents(CurrentPlotModel, false);
            CustomizeInputBindings(ActualController, false);
        };
    }

    private void SubscribeToPlotModelEvents(PlotModel model, bool doSubscribe)
    {
        if (model is null)
        {
            return;
        }

        // Always removing first keeps at most one handler attached, even if the same model is
        // subscribed twice.
        model.MouseMove -= OnMouseMove;

        if (doSubscribe)
        {
            model.MouseMove += OnMouseMove;
        }
    }

    private void OnMouseMove(object sender, OxyMouseEventArgs e)
    {
        // Null-conditional because the subject is absent while interaction is disabled or no model
        // is set; moves in that state are dropped.
        _mouseMoveSubject?.OnNext(e);
    }

    private void OnMouseMoved(OxyMouseEventArgs e)
    {
        if (e is null)
        {
            return;
        }

        PlotModel model = CurrentPlotModel;
        // Returns when the model has no axes, since axis 0 is read below.
        if (model is null || model.Axes.Count - 1 < 0)
        {
            return;
        }

        OxyRect plotAndAxisArea = model.PlotAndAxisArea;
        OxyRect plotArea = model.PlotArea;
        // The rectangle spans from the top-left of the plot-and-axis area to the bottom-left of
        // the plot area, which is the strip left of the plot where the first axis is drawn.
        // Example: with the outer area starting at x=0 and the plot area at x=60, a pointer at
        // x=30 inside the plot's height enables zoom, and one at x=200 disables it.
        var plotYAxisArea = new OxyRect(plotAndAxisArea.TopLeft, plotArea.BottomLeft);
        Axis yAxis = model.Axes[0];
        if (plotYAxisArea.Contains(e.Position))
        {
            if (!yAxis.IsZoomEnabled)
            {
                yAxis.IsZoomEnabled = true;
            }
        }
        else if (yAxis.IsZoomEnabled)
        {
            yAxis.IsZoomEnabled = false;
        }
    }

    private void EnsureTimerAndSubjects()
    {
        if (_isUserInteractingResetTimer is null)
        {
            // Created disabled; it starts only through UserInteractionCommandExecuted or
            // MouseManipulationCallback, and DataBind priority runs its Tick at that dispatcher
            // priority.
            _isUserInteractingResetTimer = new DispatcherTimer(DispatcherPriority.DataBind)
            {
                IsEnabled = false,
                Interval = TimeSpan.FromMilliseconds(IS_USER_INTERACTING_RESET_TIMEOUT_MS),
            };

            _isUserInteractingResetTimer.Tick += IsUserInteractingResetTimerOnElapsed;
        }

        if (_mouseMoveSubject is null)
        {
            _mouseMoveSubject = new Subject<OxyMouseEventArgs>();
            // Sample emits at most the latest event of each 250 ms window and nothing for windows
            // without moves, and DistinctUntilChanged drops an event equal to the one before it.
            // An error upstream is replaced by a single null, which OnMouseMoved ignores.
            // ObserveOn uses the dispatcher of the thread creating the pipeline, so OnMouseMoved
            // runs there and may touch the model's axes.
            _mouseMoveSubscription = _mouseMoveSubject
                .Sample(TimeSpan.FromMilliseconds(MOUSE_MOVE_THROTTLE_MS))
                .DistinctUntilChanged()
                .Replay(1)
                .RefCount()
                .SubscribeOn(TaskPoolScheduler.Default)
                .OnErrorResumeNext(Observable.Return((OxyMouseEventArgs)null))
                .ObserveOn(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher))
                .Subscribe(
                    OnMouseMoved,
                    ex =>
                    {
                        Logger.Default().Error(nameof(_mouseMoveSubject), ex);
                    }
                );
        }
    }

    private void CleanupTimerAndSubjects()
    {
        // The field is cleared before the timer is stopped, so a repeated call or a later Tick
        // finds nothing to restart.
        var timer = _isUserInteractingResetTimer;
        _isUserInteractingResetTimer = null;
        if (timer is not null)
        {
            timer.Tick -= IsUserInteractingResetTimerOnElapsed;
            timer.IsEnabled = false;
        }

        _mouseMoveSubscription.SafeDispose(cause: nameof(CleanupTimerAndSubjects));
        _mouseMoveSubscription = null;
        _mouseMoveSubject.SafeDispose(cause: nameof(CleanupTimerAndSubjects));
        _mouseMoveSubject = null;
    }

    private void CustomizeInputBindings(IPlotController controller, bool enable)
    {
        if (controller is null)
        {
            return;
        }

        // Removing every existing binding first, OxyPlot's defaults included, means only the
        // bindings below exist afterwards; when disabled the controller is left with none, tracker
        // included.
        controller.UnbindAll();
        // Detached before the early return so disabling also stops the WPF wheel hook, and
        // enabling never attaches it twice.
        PreviewMouseWheel -= OnPreviewMouseWheel;
        if (!enable)
        {
            return;
        }

        // The WPF preview event marks interaction as the wheel turns, separately from the
        // ZoomWheel wrapper below.
        PreviewMouseWheel += OnPreviewMouseWheel;

        controller.BindMouseWheel(
            new PlotCommandWrapper<OxyMouseWheelEventArgs>(
                PlotCommands.ZoomWheel,
                UserInteractionCommandExecuted
            )
        );
        controller.BindMouseWheel(
            OxyModifierKeys.Control,
            new PlotCommandWrapper<OxyMouseWheelEventArgs>(
                PlotCommands.ZoomWheelFine,
                UserInteractionCommandExecuted
            )
        );

        // The mouse-down wrappers also attach a CustomMouseManipulator, so the interaction flag
        // stays set for the whole drag instead of expiring after one second.
        controller.BindMouseDown(
            OxyMouseButton.Left,
            new MousePlotCommandWrapper<OxyMouseDownEventArgs>(
                PlotCommands.PanAt,
                UserInteractionCommandExecuted,
                MouseManipulationCallback
            )
        );
        controller.BindMouseDown(
            OxyMouseButton.Left,
            OxyModifierKeys.Control,
            new MousePlotCommandWrapper<OxyMouseDownEventArgs>(
                PlotCommands.ZoomRectangle,
                UserInteractionCommandExecuted,
                MouseManipulationCallback
            )
        );

        controller.BindKeyDown(
            OxyKey.Up,
            new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.PanUp, UserInteractionCommandExecuted)
        );
        controller.BindKeyDown(
            OxyKey.Up,
            OxyModifierKeys.Control,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.PanUpFine,
                UserInteractionCommandExecuted
            )
        );
        controller.BindKeyDown(
            OxyKey.Down,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.PanDown,
                UserInteractionCommandExecuted
            )
        );
        controller.BindKeyDown(
            OxyKey.Down,
            OxyModifierKeys.Control,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.PanDownFine,
                UserInteractionCommandExecuted
            )
        );
        controller.BindKeyDown(
            OxyKey.Left,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.PanLeft,
                UserInteractionCommandExecuted
            )
        );
        controller.BindKeyDown(
            OxyKey.Left,
            OxyModifierKeys.Control,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.PanLeftFine,
                UserInteractionCommandExecuted
            )
        );
        controller.BindKeyDown(
            OxyKey.Right,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.PanRight,
                UserInteractionCommandExecuted
            )
        );
        controller.BindKeyDown(
            OxyKey.Right,
            OxyModifierKeys.Control,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.PanRightFine,
                UserInteractionCommandExecuted
            )
        );
        controller.BindKeyDown(
            OxyKey.Add,
            new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.ZoomIn, UserInteractionCommandExecuted)
        );
        controller.BindKeyDown(
            OxyKey.Add,
            OxyModifierKeys.Control,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.ZoomInFine,
                UserInteractionCommandExecuted
            )
        );
        controller.BindKeyDown(
            OxyKey.Subtract,
            new PlotCommandWrapper<OxyKeyEventArgs>(PlotCommands.ZoomOut, UserInteractionCommandExecuted)
        );
        controller.BindKeyDown(
            OxyKey.Subtract,
            OxyModifierKeys.Control,
            new PlotCommandWrapper<OxyKeyEventArgs>(
                PlotCommands.ZoomOutFine,
                UserInteractionCommandExecuted
            )
        );

        // Bound directly, not wrapped, so resetting the axis does not set IsUserInteracting.
        controller.BindKeyDown(
            OxyKey.Y,
            OxyModifierKeys.Control,
            new DelegatePlotCommand<OxyKeyEventArgs>(OnResetAxisDelegate)
        );

        SetupThrottledTracker(controller);
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        UserInteractionCommandExecuted();
    }

    private static void SetupThrottledTracker(IPlotController controller)
    {
        // On mouse enter, a hover manipulator with a snapping tracker is added, so tracker display
        // follows the pointer without a mouse button held.
        IViewCommand<OxyMouseEventArgs> anyMouseMoveEventHandlerCommand = new DelegatePlotCommand<OxyMouseEventArgs>(
            (view, commandPlotController, args) =>
            {
                var hitResultTracker = new EmptyHitResultTracker(view!)
                {
                    LockToInitialSeries = false,
                    Snap = true,
                    PointsOnly = false,
                };
                commandPlotController.AddHoverManipulator(view, hitResultTracker, args);
            }
        );

        controller.BindMouseEnter(anyMouseMoveEventHandlerCommand);
    }

    private static void OnResetAxisDelegate(IPlotView plotView, IController plotController, OxyKeyEventArgs eventArgs)
    {
        PlotModel model = plotView?.ActualModel;
        if (model is null)
        {
            return;
        }

        // Only axis 0 gets explicit limits before Reset, so the Y reset always lands on -10 to
        // 110; the X branch resets axis 1 to its own settings. Both lock SyncRoot because the
        // model may be updated from other threads while drawing.
        if (eventArgs.Key == OxyKey.Y && model.Axes.Count > 0)
        {
            lock (model.SyncRoot)
            {
                model.Axes[0].Minimum = Y_AXIS_DEFAULT_LOW;
                model.Axes[0].Maximum = Y_AXIS_DEFAULT_HIGH;
                model.Axes[0].Reset();
                // False asks OxyPlot to redraw without refreshing series data.
                model.InvalidatePlot(false);
            }
        }
        else if (eventArgs.Key == OxyKey.X && model.Axes.Count > 1)
        {
            lock (model.SyncRoot)
            {
                model.Axes[1].Reset();
                model.InvalidatePlot(false);
            }
        }
    }

    /// <summary>
    /// Synchronized locks on this instance, so this and MouseManipulationCallback never interleave
    /// their updates of _isMouseDown and the timer.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void UserInteractionCommandExecuted()
    {
        // While a drag is in progress the timer was stopped by MouseManipulationCallback;
        // restarting it here would let the flag expire mid-drag.
        if (_isMouseDown)
        {
            return;
        }

        if (!IsUserInteracting)
        {
            IsUserInteracting = true;
        }

        // Stop then Start restarts the countdown, so the flag clears one second after the last
        // command. Example: wheel turns at 0 ms and 600 ms clear it at 1600 ms.
        _isUserInteractingResetTimer?.Stop();
        _isUserInteractingResetTimer?.Start();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private void MouseManipulationCallback(bool completed)
    {
        if (completed)
        {
            _isMouseDown = false;
            // After the drag the normal one-second countdown clears the flag.
            _isUserInteractingResetTimer?.Start();
        }
        else
        {
            _isMouseDown = true;
            _isUserInteractingResetTimer?.Stop();
        }
    }

    private void IsUserInteractingResetTimerOnElapsed(object sender, EventArgs eventArgs)
    {
        // Stopping the timer makes the reset fire once per idle period instead of every second.
        if (IsUserInteracting)
        {
            IsUserInteracting = false;
            _isUserInteractingResetTimer?.Stop();
        }
    }

    public void Dispose()
    {
        // Releases only the timer and mouse-move pipeline; the model subscription and the binding
        // are undone by the Unloaded handler.
        CleanupTimerAndSubjects();
    }

    /// <summary>
    /// Decorates an OxyPlot command: runs it first, then the supplied action, so the interaction
    /// flag is set only after the pan or zoom has been applied.
    /// </summary>
    private class PlotCommandWrapper<T> : IViewCommand<T> where T : OxyInputEventArgs
    {
        private readonly IViewCommand<T> _actualCommand;
        private readonly Action _executedAction;

        public PlotCommandWrapper(IViewCommand<T> actualCommand, Action executedAction)
        {
            _actualCommand = actualCommand;
            _executedAction = executedAction;
        }

        public virtual void Execute(IView view, IController controller, OxyInputEventArgs args)
        {
            _actualCommand.Execute(view, controller, args);
            _executedAction();
        }

        public virtual void Execute(IView view, IController controller, T args)
        {
            _actualCommand.Execute(view, controller, args);
            _executedAction();
        }
    }

    /// <summary>
    /// Adds drag tracking to mouse-down commands: after the real command has added its own
    /// manipulator, a CustomMouseManipulator is added for the same press to report when the drag
    /// starts and ends.
    /// </summary>
    private class MousePlotCommandWrapper<T> : PlotCommandWrapper<T> where T : OxyMouseDownEventArgs
    {
        private readonly Action<bool> _mouseManipulationCallback;

        public MousePlotCommandWrapper(IViewCommand<T> actualCommand, Action executedAction, Action<bool> mouseManipulationCallback)
            : base(actualCommand, executedAction)
        {
            _mouseManipulationCallback = mouseManipulationCallback;
        }

        public override void Execute(IView view, IController controller, T args)
        {
            base.Execute(view, controller, args);
            if (view is IPlotView plotView)
            {
                var mouseManipulator = new CustomMouseManipulator(plotView, _mouseManipulationCallback);
                controller.AddMouseManipulator(view, mouseManipulator, args);
            }
            else
            {
                ILog log = Logger.Default();
                log.Warn(
                    $"{nameof(CustomPlotView)}: Expected {nameof(IPlotView)} but was {view?.GetType().Name}"
                );
            }
        }

        public override void Execute(IView view, IController controller, OxyInputEventArgs args)
        {
            base.Execute(view, controller, args);
            // The untyped overload can receive any input event, so the manipulator is added only
            // for a mouse-down on a plot view; anything else is only logged.
            if (args is OxyMouseDownEventArgs mouseEventArgs && view is IPlotView plotView)
            {
                var mouseManipulator = new CustomMouseManipulator(plotView, _mouseManipulationCallback);
                controller.AddMouseManipulator(view, mouseManipulator, mouseEventArgs);
            }
            else
            {
                ILog log = Logger.Default();
                log.Warn(
                    $"{nameof(CustomPlotView)}: Expected {nameof(IPlotView)} but was {view?.GetType().Name}. " +
                    $"Further expected {nameof(OxyMouseDownEventArgs)} but was {args?.GetType().Name}"
                );
            }
        }
    }

    /// <summary>
    /// Performs no manipulation itself; it only reports drag start and end to the callback, with
    /// false for start and true for completion.
    /// </summary>
    private class CustomMouseManipulator : MouseManipulator
    {
        private readonly Action<bool> _mouseManipulationCallback;

        public CustomMouseManipulator(IPlotView view, Action<bool> mouseManipulationCallback)
            : base(view)
        {
            _mouseManipulationCallback = mouseManipulationCallback;
        }

        public override void Started(OxyMouseEventArgs e)
        {
            // Reported before the base call so _isMouseDown is set before any further command
            // during the drag checks it.
            _mouseManipulationCallback?.Invoke(false);
            base.Started(e);
        }

        public override void Completed(OxyMouseEventArgs e)
        {
            base.Completed(e);
            // Reported after the base call so the drag counts as over only once OxyPlot has
            // finished it.
            _mouseManipulationCallback?.Invoke(true);
        }
    }
}
