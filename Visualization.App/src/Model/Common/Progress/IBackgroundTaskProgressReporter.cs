/*
 * Reports background task progress to subscribers through one event for progress changes, one for
 * the main handle, four for a task's start, failure, cancellation and finish, and one for
 * notifications. ObserveHandle takes a handle and PushSnackbarNotification takes a message.
 */
using System;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.Progress;

interface IBackgroundTaskProgressReporter {
    event EventHandler<ProgressChangedEventArgs> OnProgressChanged;
    event EventHandler<BackgroundTaskProgressHandle> OnMainProgressHandleChanged;
    event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskStarted;
    event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFailed;
    event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskCancelled;
    event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFinished;
    event EventHandler<Notification> OnShowNotification;

    void ObserveHandle(BackgroundTaskProgressHandle handle);
    void PushSnackbarNotification(string message);
}
