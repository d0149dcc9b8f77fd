/*
 * Holds a read-only message that progress handles and the reporter forward through their
 * OnShowNotification events, with every value fixed by the constructor.
 */
using System;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Common.Progress;

internal class Notification
{
    public string Title { get; }
    public string Message { get; }
    public Type NotificationType { get; }
    public Severity Severity { get; }
    public Exception FailureCause { get; }

    public Notification(string title, string message, Type notificationType, Severity severity=Severity.Info, Exception failureCause = null)
    {
        Title = title;
        Message = message;
        NotificationType = notificationType;
        Severity = severity;
        FailureCause = failureCause;
    }

    /// <summary>
    /// Sets the display kind; the reporter's PushSnackbarNotification always builds Snackbar
    /// notifications with Info severity.
    /// </summary>
    public enum Type
    {
        Dialog,
        Snackbar,
    }
}
