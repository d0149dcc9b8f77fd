using System;

namespace Visualization.App.Model.Common.ImportExport;

/// <summary>
/// Event args for a progress-changed event.
/// </summary>
internal class ProgressChangedEventArgs : EventArgs
{
    /// <summary>
    /// The value is stored unchecked, so the 0.0 to 1.0 range depends on the caller.
    /// </summary>
    public ProgressChangedEventArgs(double progress)
    {
        Progress = progress;
    }

    /// <summary>
    /// Gets the progress value from 0.0 to 1.0.
    /// </summary>
    public double Progress { get; }
}
