/*
 * Drives a shutdown progress dialog whose single button, relabelled as a kill action, starts
 * disabled and is enabled after a 15-second countdown. OnResumeAsync starts a one-second repeating
 * timer and records the start time. Each tick either shows the remaining seconds in the label, or
 * restores the plain label, enables the button and tears the timer down. OnSuspendAsync does the
 * same teardown, so a later resume builds a fresh timer and the countdown starts again from zero.
 */
using System.Timers;
using System.Windows;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;
using Timer = System.Timers.Timer;

namespace Visualization.App.ViewModel.Dialog;

/// <summary>
///     Custom Ok button label. Duration
/// </summary>
internal class ShutDownDialogViewModel : GenericDialogViewModel
{
    /// <summary>
    /// Compared with the rounded elapsed seconds, so the button unlocks on the first tick whose
    /// rounded value reaches 15.
    /// </summary>
    private const int ENABLE_KILL_PROCESS_BUTTON_AFTER_SECONDS = 15;

    private const int MIN_VISIBLE_TIME_MS = 2000;

    private Timer? _enableKillButtonTimer;

    /// <summary>
    /// Taken from the wall clock on resume and read on each tick, so the countdown comes from real
    /// elapsed time, not from counting ticks.
    /// </summary>
    private DateTime _timerStartedTimeStamp;

    /// <inheritdoc />
    public ShutDownDialogViewModel()
        : base(
              ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_TITLE,
              Severity.IntermediateProgress,
              ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_MSG,
              MessageBoxButton.OK)
    {
        // Stays disabled until the timer handler reaches the threshold.
        IsOkOrYesButtonEnabled = false;
        AllowMinimize = true;
        DoDarkenBackground = false;
        OkButtonText = ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_KILL_APPLICATION;
    }

    /// <inheritdoc />
    public override Task OnResumeAsync()
    {
        // AutoReset keeps ticking every second until the handler or OnSuspendAsync stops and
        // disposes it.
        _enableKillButtonTimer = new Timer(1000) { AutoReset = true };
        _enableKillButtonTimer.Elapsed += EnableKillButtonTimerOnElapsed;
        _enableKillButtonTimer.Start();
        _timerStartedTimeStamp = DateTime.Now;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task OnSuspendAsync()
    {
        if (_enableKillButtonTimer != null)
            try
            {
                _enableKillButtonTimer.Elapsed -= EnableKillButtonTimerOnElapsed;
            }
            catch (NullReferenceException)
            {
            }

        // Nulling the field lets a later OnResumeAsync create a new timer, and makes the tick
        // handler's own teardown skip the detach.
        _enableKillButtonTimer?.Stop();
        _enableKillButtonTimer?.Dispose();
        _enableKillButtonTimer = null;

        return Task.CompletedTask;
    }

    /// <summary>
    ///     Minimal visible time span for this dialog. Can be overridden by other dialogs.
    /// </summary>
    /// <value>The minimum visible time span</value>
    public override TimeSpan MinimumVisibleTimeSpan => TimeSpan.FromMilliseconds(MIN_VISIBLE_TIME_MS);

    /// <summary>
    ///     Aktualisiert die angezeigte Meldung zum Herunterfahren.
    /// </summary>
    public void UpdateShutdownTaskMessage(string? message)
    {
        // A null message restores the default shutdown text.
        Description = message ?? ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_MSG;
    }

    private void EnableKillButtonTimerOnElapsed(object? sender, ElapsedEventArgs e)
    {
        // Math.Round rounds halves to even. For example, 14.5 s gives 14 and shows "(1)", while
        // 14.6 s gives 15 and enables the button.
        int elapsedSeconds = Convert.ToInt32(Math.Round(DateTime.Now.Subtract(_timerStartedTimeStamp).TotalSeconds));

        if (elapsedSeconds < ENABLE_KILL_PROCESS_BUTTON_AFTER_SECONDS)
        {
            // For example, after 3.6 s the value rounds to 4, so the label ends in "(11)".
            int remainingSeconds = ENABLE_KILL_PROCESS_BUTTON_AFTER_SECONDS - elapsedSeconds;
            OkButtonText = ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_KILL_APPLICATION + " (" + remainingSeconds.ToString() + ")";
        }
        else
        {
            OkButtonText = ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_KILL_APPLICATION;
            // From here the countdown is finished and the timer is removed, so no further ticks
            // change the label.
            IsOkOrYesButtonEnabled = true;
            if (_enableKillButtonTimer != null)
                try
                {
                    _enableKillButtonTimer.Elapsed -= EnableKillButtonTimerOnElapsed;
                }
                catch (NullReferenceException)
                {
                }

            _enableKillButtonTimer?.Stop();
            _enableKillButtonTimer?.Dispose();
            _enableKillButtonTimer = null;
        }
    }
}
