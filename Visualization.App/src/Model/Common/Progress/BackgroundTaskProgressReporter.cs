using System;
using System.Collections.Generic;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Common.Progress;


//There may be multiple IProgress<T> implementations, as the one
//that is passed into the background task method as IProgress<T> variable. 
//They can handle progress reports in different ways
internal class BackgroundTaskProgressReporter : IBackgroundTaskProgressReporter
{
    private readonly Queue<BackgroundTaskProgressHandle> _runningTaskHandles = new Queue<BackgroundTaskProgressHandle>();
    private readonly object _runningTaskHandlesLock = new object();
    private readonly object _currentProcessedHandleLock = new object();

    public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;
    public event EventHandler<BackgroundTaskProgressHandle> OnMainProgressHandleChanged;  // This is not set by an explicit method call. It is set ether when task progress run throughput changes (e.g. idle to running and vice-verse)
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskStarted; 
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFailed;
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskCancelled;
    public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFinished;
    public event EventHandler<Notification> OnShowNotification;

    private BackgroundTaskProgressHandle _currentProcessedHandle;

    /// <summary>
    /// A handle observed while not running is only subscribed; it enters the queue later through
    /// its started event.
    /// </summary>
    public void ObserveHandle(BackgroundTaskProgressHandle handle)
    {
        SubscribeToHandleEvents(handle: handle, doSubscribe: true);
        if (handle.IsRunning)
        {
            lock (_runningTaskHandlesLock)
            {
                _runningTaskHandles.Enqueue(handle);
            }
            SetNextHandleIfNecessary();
        }
    }

    /// <summary>
    /// Snackbar notifications built here always carry a null title and Info severity.
    /// </summary>
    public void PushSnackbarNotification(string message)
    {
        var notification= new Notification(
            title: null, 
            message: message,
            notificationType: Notification.Type.Snackbar,
            severity: Severity.Info
            );
        OnShowNotification?.Invoke(sender: this, e: notification);
    }

    /// <summary>
    /// Progress is subscribed only for the handle currently shown, so unsubscribe removes it but
    /// subscribe does not add it.
    /// </summary>
    private void SubscribeToHandleEvents(BackgroundTaskProgressHandle handle, bool doSubscribe)
    {
        // A null handle is ignored so callers need not check the current handle before
        // unsubscribing.
        if (handle == null)
        {
            return;
        }
        if (doSubscribe)
        {
            handle.OnBackgroundTaskStarted += OnHandleBackgroundTaskStarted;
            handle.OnBackgroundTaskFailed += OnHandleBackgroundTaskFailed;
            handle.OnBackgroundTaskCancelled += OnHandleBackgroundTaskCancelled;
            handle.OnBackgroundTaskFinished += OnHandleBackgroundTaskFinished;
            handle.OnBackgroundTaskHandleDispose += OnHandleBackgroundTaskHandleDispose;
            handle.OnShowNotification += OnHandleShowNotification;
        }
        else
        {
            handle.OnBackgroundTaskStarted -= OnHandleBackgroundTaskStarted;
            handle.OnBackgroundTaskFailed -= OnHandleBackgroundTaskFailed;
            handle.OnBackgroundTaskCancelled -= OnHandleBackgroundTaskCancelled;
            handle.OnBackgroundTaskFinished -= OnHandleBackgroundTaskFinished;
            handle.OnProgressChanged -= OnHandleProgressChanged;
            handle.OnBackgroundTaskHandleDispose -= OnHandleBackgroundTaskHandleDispose;
            handle.OnShowNotification -= OnHandleShowNotification;
        }
    }

    private void OnHandleShowNotification(object sender, Notification e)
    {
        OnShowNotification?.Invoke(sender: sender, e: e);
    }

    private void OnHandleBackgroundTaskStarted(object sender, BackgroundTaskProgressHandle e)
    {
        // The started event is forwarded before the handle is queued, so listeners hear of the
        // start even if another handle keeps the bar.
        OnBackgroundTaskStarted?.Invoke(sender: sender, e: e);
        lock (_runningTaskHandlesLock)
        {
            _runningTaskHandles.Enqueue(e);
        }
        SetNextHandleIfNecessary();
    }

    private void OnHandleProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        OnProgressChanged?.Invoke(sender: sender, e: e);
    }

    private void OnHandleBackgroundTaskFinished(object sender, BackgroundTaskProgressHandle e)
    {
        OnBackgroundTaskFinished?.Invoke(sender: sender, e: e);
    }

    private void OnHandleBackgroundTaskCancelled(object sender, BackgroundTaskProgressHandle e)
    {
        OnBackgroundTaskCancelled?.Invoke(sender: sender, e: e);
    }

    private void OnHandleBackgroundTaskFailed(object sender, BackgroundTaskProgressHandle e)
    {
        OnBackgroundTaskFailed?.Invoke(sender: sender, e: e);
    }
        
    /// <summary>
    /// Only the dispose subscription is dropped here; the other events stay attached until the
    /// handle stops being current.
    /// </summary>
    private void OnHandleBackgroundTaskHandleDispose(object sender, BackgroundTaskProgressHandle e)
    {
        e.OnBackgroundTaskHandleDispose -= OnHandleBackgroundTaskHandleDispose;
        SetNextHandleIfNecessary();
    }

    /// <summary>
    /// Picks the next running handle to display. It stops at once while the current handle is still
    /// running, so one job keeps the bar until it ends.
    /// </summary>
    private void SetNextHandleIfNecessary()
    {
        bool wasDisposed = false;
        do
        {
            // We don't want to switch handles if the current one is running
            lock (_currentProcessedHandleLock)
            {
                if(_currentProcessedHandle is { IsRunning: true })
                {
                    return;
                }
            }

            lock (_runningTaskHandlesLock)
            {
                BackgroundTaskProgressHandle newHandle = null;
                // Disposed handles are dequeued and dropped, so a handle disposed while waiting is
                // never shown.
                while (newHandle == null)
                {
                    // An empty queue leaves the old handle unsubscribed and reports null, while
                    // _currentProcessedHandle still refers to it and is swapped only on the next
                    // pick.
                    if (!_runningTaskHandles.TryDequeue(out BackgroundTaskProgressHandle tmpHandle))
                    {
                        // We don't need to switch handles ..if no other running handle needs to be observed
                        lock (_currentProcessedHandleLock)
                        {
                            if (_currentProcessedHandle != null)
                            {
                                SubscribeToHandleEvents(handle: _currentProcessedHandle, doSubscribe: false);
                            }
                        }
                        OnMainProgressHandleChanged?.Invoke(sender: this, e: null); // This event is mainly used by the ApplicationBarETLProgres view to know when to hide/show itself. Now we are passing null to notify ApplicationBarETLProgres view that it should hide itself because there is no handle to observe anymore
                        return;
                    }

                    if (!tmpHandle.IsDisposed)
                    {
                        newHandle = tmpHandle;
                    }
                }

                // The queue lock is still held while taking this one, so queue-then-current is the
                // lock order; acquiring them the other way round elsewhere could deadlock.
                lock (_currentProcessedHandleLock)
                {
                    if (_currentProcessedHandle != null)
                    {
                        SubscribeToHandleEvents(handle: _currentProcessedHandle, doSubscribe: false);
                        // This null is raised only when a previous handle existed, so the very
                        // first handle produces a single event.
                        OnMainProgressHandleChanged?.Invoke(sender: this, e: null); // We are passing null here to reset the visual state of the ApplicationBarETLProgress to its initial state. Otherwise we would ses glitchy UI while the transition happens which looks ugly
                    }
                    _currentProcessedHandle = newHandle;
                    OnMainProgressHandleChanged?.Invoke(sender: this, e: _currentProcessedHandle);
                    // Progress is attached only after the change event, so the view is bound to
                    // the new handle before its first progress report arrives.
                    _currentProcessedHandle.OnProgressChanged += OnHandleProgressChanged;

                    // A newly created handle might go into a wrong state with regard to its IsDisposed value, since it's created but not immediately started. A Dispose call with HandleA in between may alter its IsDisposed value to true
                    if (_currentProcessedHandle.IsDisposed)
                    {
                        wasDisposed = true;
                    }
                }
            }
        } while (wasDisposed);
    }
}
