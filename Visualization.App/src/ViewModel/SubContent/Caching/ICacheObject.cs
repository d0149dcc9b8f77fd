using Common.Timer;

namespace Visualization.App.ViewModel.SubContent.Caching;

/// <summary>
/// One entry of the sub-content view model cache, independent of the view model's type.
/// </summary>
internal interface ICacheObject
{
    TabSubContentViewModel? ViewModel { get; set; }

    TimerWithArgument? Timer { get; set; }

    bool DoKeepAlive { get; set; }

    object SyncRoot { get; }
}
