namespace Visualization.App.ViewModel.SubContent;

/// <summary>
/// Whether the multi-source mode is available and whether the user enabled it.
/// </summary>
internal readonly record struct MultiModeData(bool IsAvailable, bool IsEnabled)
{
    /// <summary>
    /// The mode is in effect only when it is both available and enabled.
    /// </summary>
    public bool IsAvailableAndEnabled => IsAvailable && IsEnabled;
}
