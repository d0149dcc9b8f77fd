namespace Visualization.App.ViewModel.Dialog.Generic;

/// <summary>
/// How grave a message shown to the user (dialog, notification) is; picks its icon and colour.
/// </summary>
public enum Severity
{
    None,
    Info,
    Success,
    Warning,
    Error,
    Exception,
    IntermediateProgress,
}
