namespace Visualization.App.Model.TrendSystem.Service.Callbacks;

/// <summary>
/// Receives the updates of a trend data loader service (one observer per service).
/// </summary>
internal interface ITrendUpdatesObserver
{
    void OnTrendData(TrendDataEventArgs e);

    void OnTrendStateChanged(TrendServiceStateChangedEventArgs args);

    void OnTrendLoadingStateChanged(LoadingEventArgs args);
}
