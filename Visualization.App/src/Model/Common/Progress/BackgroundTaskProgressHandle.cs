using System;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.Progress;

//This class is responsible for
// - Propagating the progress state changes to its parent BackgroundTaskProgressReporter
// - Indicating if the task is running or not via its .IsRunning flag
// Every asynchronous task that needs to chain to the currently running progress handle of the application
// (whether it exists or not) must have a hold of a handle itself.
// Every BackgroundTaskProgressHandle is assigned to a BackgroundTaskProgressReporter. When it is created, it is
// automatically enqueued to the task queue of its BackgroundTaskProgressReporter. The queue assures it is run when
// its turn has come according to the first-in first-out logic of the queue
internal class BackgroundTaskProgressHandle : IDisposable
{
    /// <summary>
    /// Raised by SetIsRunning after IsRunning is already true, so a reporter reacting to it sees
    /// the handle as running.
    /// </summary>
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskStarted;
    public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFailed;
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskCancelled;
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFinished;
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskHandleDispose;
    public event EventHandler<Notification> OnShowNotification;
    public bool IsRunning { get; private set; }  // Indicates whether the background operation remains on a finished or cancelled state or it is still occupying the ApplicationBar
    public bool IsDisposed { get; private set; }  // This is set to True on Dispose and will be used to filter out handles that are created earlier but executed later on


    /// <summary>
    /// Flag first, then event, then notification, so listeners of both events observe the new
    /// state.
    /// </summary>
    public void SetIsRunning(Notification notification = null)
    {
        IsRunning = true;
        OnBackgroundTaskStarted?.Invoke(sender: this, e: this);
        if (notification != null)
        {
            OnShowNotification?.Invoke(sender: this, e: notification);
        }
    }

    /// <summary>
    /// IsRunning is cleared before the event fires, which lets the reporter's queue logic treat
    /// this handle as no longer occupying the bar.
    /// </summary>
    public void SetIsCancelled(Notification notification = null)  // Notification must be passed to set that something must be displayed on the UI for the end result of the task
    {
        IsRunning = false;
        OnBackgroundTaskCancelled?.Invoke(sender: this, e: this);
        if (notification != null)
        {
            OnShowNotification?.Invoke(sender: this, e: notification);
        }
    }

    public void SetIsFailed(Notification notification = null)  // Notification must be passed to set that something must be displayed on the UI for the end result of the task
    {
        IsRunning = false;
        OnBackgroundTaskFailed?.Invoke(sender: this, e: this);
        if (notification != null)
        {
            OnShowNotification?.Invoke(sender: this, e: notification);
        }
    }

    public void SetIsFinished(Notification notification = null)  // Notification must be passed to set that something must be displayed on the UI for the end result of the task
    {
        IsRunning = false;
        OnBackgroundTaskFinished?.Invoke(sender: this, e: this);
        if (notification != null)
        {
            OnShowNotification?.Invoke(sender: this, e: notification);
        }
    }

    /// <summary>
    /// Forwards progress with the original sender kept, so listeners see the reporting source
    /// rather than this handle.
    /// </summary>
    public void OnProgressUpdateReceived(object sender, ProgressChangedEventArgs eventArgs)
    {
        OnProgressChanged?.Invoke(sender: sender, e: eventArgs);
    }

    /// <summary>
    /// Idempotent: only the first call raises OnBackgroundTaskHandleDispose; later calls return
    /// without effect.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }
        IsDisposed = true;
        OnBackgroundTaskHandleDispose?.Invoke(sender: this, e: this);
    }
}
