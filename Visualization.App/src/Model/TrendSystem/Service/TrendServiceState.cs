namespace Visualization.App.Model.TrendSystem.Service;

/// <summary>
/// Whether a trend data loader service follows new data (live) or stands still.
/// </summary>
internal enum TrendServiceState
{
    Playing,
    Paused,
}
