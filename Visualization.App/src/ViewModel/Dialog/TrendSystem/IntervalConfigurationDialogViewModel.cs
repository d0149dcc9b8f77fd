/*
 * Dialog view model for editing an update interval and an optional request interval, both shown in
 * seconds but stored as TimeSpan. The setters convert the incoming seconds and re-announce
 * AllFieldsValid, which is recomputed on every read. Apply and Cancel only complete the dialog, so
 * the caller reads the values after it returns.
 */
using System;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.TrendSystem;

internal class IntervalConfigurationDialogViewModel : AbstractDialogViewModel
{
    /// <summary>
    /// Upper limit for the request interval in seconds, also exposed to the view through
    /// MaxRequestInterval.
    /// </summary>
    private const ushort MAX_REQUEST_INTERVAL_SEC = 60;

    /// <summary>
    /// The request interval steps by 0.1 s below the 1 s threshold and by 1 s from there upward.
    /// </summary>
    private const double STEP_WIDTH_MINOR = 0.1;
    private const double STEP_WIDTH_MAJOR = 1d;
    private const double STEP_WIDTH_THRESHOLD = 1d;

    private TimeSpan _backingFieldUpdateInterval;
    private bool _backingFieldHasRequestInterval = true;
    private TimeSpan _backingFieldRequestInterval;

    private IAsyncCommand _backingFieldApplyCommand;
    private IAsyncCommand _backingFieldCancelCommand;

    public override Task OnResumeAsync()
    {
        LogOnResume();

        return Task.CompletedTask;
    }

    public override Task OnSuspendAsync()
    {
        LogOnSuspend();

        return Task.CompletedTask;
    }

    public double UpdateInterval
    {
        get => _backingFieldUpdateInterval.TotalSeconds;
        set
        {
            // There is no equality check, so every assignment raises notifications.
            // TimeSpan.FromSeconds throws for NaN or values beyond the TimeSpan range.
            _backingFieldUpdateInterval = TimeSpan.FromSeconds(value);
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(AllFieldsValid));
        }
    }

    /// <summary>
    /// This flag only raises its own notification; CheckAllFieldsValid still checks the request
    /// interval when it is false.
    /// </summary>
    public bool HasRequestInterval
    {
        get => _backingFieldHasRequestInterval;
        set
        {
            if (_backingFieldHasRequestInterval == value)
            {
                return;
            }

            _backingFieldHasRequestInterval = value;
            RaisePropertyChanged();
        }
    }

    public double RequestInterval
    {
        get => _backingFieldRequestInterval.TotalSeconds;
        set
        {
            _backingFieldRequestInterval = TimeSpan.FromSeconds(value);
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(AllFieldsValid));
            // The step width depends on the current value, so it is re-announced on every change.
            RaisePropertyChanged(nameof(RequestIntervalStepWidth));
        }
    }

    /// <summary>
    /// Example: 0.5 gives a step of 0.1, and 1.0 or 5 gives a step of 1.
    /// </summary>
    public double RequestIntervalStepWidth => RequestInterval < STEP_WIDTH_THRESHOLD ? STEP_WIDTH_MINOR : STEP_WIDTH_MAJOR;

    /// <summary>
    /// Converts 60 to a TimeSpan and back, so the result is 60.0.
    /// </summary>
    public static double MaxRequestInterval => TimeSpan.FromSeconds(MAX_REQUEST_INTERVAL_SEC).TotalSeconds;

    public bool AllFieldsValid => CheckAllFieldsValid();

    public IAsyncCommand ApplyCommand => _backingFieldApplyCommand ??= new AsyncCommand(() => Completion?.TrySetResult(DialogResult.OK), this); // Validation is done in CheckAllFieldsValid.

    public IAsyncCommand CancelCommand => _backingFieldCancelCommand ??= new AsyncCommand(() =>
    {
        Completion?.TrySetResult(DialogResult.Cancel);
    },
    this);

    public override string WindowTitle => ViewLocalizationManager.Instance.TXT_INTERVAL_CONFIG;

    #region Private Methods

    private bool CheckAllFieldsValid()
    {
        // Zero is allowed for both intervals. Example: a request interval of 60 passes, 60.5
        // fails, and -0.1 fails.
        return _backingFieldUpdateInterval.TotalMilliseconds >= 0 && _backingFieldRequestInterval.TotalMilliseconds >= 0 && _backingFieldRequestInterval.TotalSeconds <= MAX_REQUEST_INTERVAL_SEC; // Max. 1 minute interval from the communication.
    }

    #endregion
}
