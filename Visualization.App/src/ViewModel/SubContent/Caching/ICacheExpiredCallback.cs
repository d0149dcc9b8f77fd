namespace Visualization.App.ViewModel.SubContent.Caching;

/// <summary>
/// Told when a cached sub-content view model expired and was dropped from the cache.
/// </summary>
internal interface ICacheExpiredCallback
{
    void OnSubContentViewModelCacheExpired(TabSubContentViewModel viewModel);
}
