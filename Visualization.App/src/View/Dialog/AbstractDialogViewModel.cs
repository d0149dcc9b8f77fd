/*
 * Base view model for window dialogs that holds the display settings the dialog handler reads:
 * minimum visible time, background darkening, minimize permission, owner and title. It also lets
 * callers wait until the window reports its first activation. The window side calls
 * NotifyActivated, which records activation under a lock and releases any waiter.
 * WaitForActivationAsync returns at once if activation already happened; otherwise it creates a
 * wait handle under the same lock and blocks a pool thread on it until the timeout. The minimize
 * command only raises OnWindowStateChanged with Minimized for any subscriber.
 */
using Common.Util;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using Visualization.App.ViewModel;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.View.Dialog;

/// <inheritdoc cref="IWindowDialog" />
internal abstract class AbstractDialogViewModel : BaseViewModel, IWindowDialog
{
    /// <summary>
    /// Guards _wasActivated and the creation of _firstActivationWaitHandle together, so an
    /// activation cannot slip in between the flag check and the handle creation.
    /// </summary>
    private readonly object _activationSyncRoot = new();

    /// <summary>
    /// Sticky flag: once it is set, every later wait returns true immediately.
    /// </summary>
    private bool _wasActivated;
    private ManualResetEventSlim? _firstActivationWaitHandle;

    private IAsyncCommand? _minimizeDialogCommand;

    protected AbstractDialogViewModel(ILog? logger = null)
        : base(logger)
    {
    }

    /// <inheritdoc />
    public TaskCompletionSource<DialogResult> Completion { get; set; } = default!;

    /// <inheritdoc />
    public virtual TimeSpan MinimumVisibleTimeSpan { get; protected set; } = TimeSpan.FromMilliseconds(750);

    /// <inheritdoc />
    public bool DoDarkenBackground { get; set; } = true;

    /// <inheritdoc />
    public bool DoShowMinimizeIfAllowed { get; set; } = true;

    /// <inheritdoc />
    public bool AllowMinimize { get; set; } = false;

    /// <inheritdoc />
    public IWindowDialog.SizeChangeBehavior WindowSizeChangeBehavior { get; set; } =
        IWindowDialog.SizeChangeBehavior.VerticalCenter | IWindowDialog.SizeChangeBehavior.HorizontalCenter;

    /// <inheritdoc />
    public IWindowDialog? OwnerDialog { get; protected init; }

    /// <inheritdoc />
    public abstract string WindowTitle { get; }


    /// <inheritdoc />
    public Window? ActualWindow { get; set; }

    /// <inheritdoc />
    public void NotifyActivated()
    {
        lock (_activationSyncRoot)
        {
            _wasActivated = true;
            try
            {
                _firstActivationWaitHandle?.Set();
            }
            catch (Exception e) // log + ignore any dispose errors
            {
                Logger.Warn($"[{GetType().Name}.{nameof(NotifyActivated)}] {e.Message}");
            }
        }
    }

    /// <inheritdoc />
    public Task<bool> WaitForActivationAsync(int timeoutMs = 7000)
    {
        return Task.Run(() =>
        {
            try
            {
                lock (_activationSyncRoot)
                {
                    if (_wasActivated)
                    {
                        // We are (probably) activated
                        return true;
                    }

                    // Created inside the lock, so any NotifyActivated that comes after this point
                    // finds the handle and sets it.
                    _firstActivationWaitHandle = new ManualResetEventSlim(false);
                }

                // The wait happens outside the lock; otherwise NotifyActivated could never take
                // the lock to signal.
                bool waitResult = _firstActivationWaitHandle.Wait(timeoutMs);

                if (!waitResult)
                {
                    Logger.Warn($"[{GetType().Name}.{nameof(WaitForActivationAsync)}] Timeout {timeoutMs}ms");
                }

                return waitResult;
            }
            catch (Exception e)
            {
                Logger.Error($"[{GetType().Name}.{nameof(WaitForActivationAsync)}] {e.Message}");
                return false;
            }
            finally
            {
                // The handle lives for one wait only. It is disposed and cleared after every wait,
                // whether the wait succeeded, timed out or threw.
                _firstActivationWaitHandle?.SafeDispose(null, nameof(WaitForActivationAsync));
                _firstActivationWaitHandle = null;
            }
        });
    }

    /// <inheritdoc />
    public event Action<WindowState>? OnWindowStateChanged;

    public IAsyncCommand MinimizeDialogCommand
    {
        get
        {
            // Created lazily on first access and then cached. Executing it only raises the event
            // and leaves any change to the window to the subscriber.
            return _minimizeDialogCommand ??= new AsyncCommand(async () => OnWindowStateChanged?.Invoke(WindowState.Minimized), this);
        }
    }
}
