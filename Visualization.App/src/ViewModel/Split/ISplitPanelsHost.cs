using System.Collections.ObjectModel;
using Visualization.App.ViewModel.Tab;

namespace Visualization.App.ViewModel.Split
{
    /// <summary>
    /// The owner of the split panels (the main view model): it holds the panels and follows the tab the user
    /// works with.
    /// </summary>
    internal interface ISplitPanelsHost
    {
        ObservableCollection<SplitPanelViewModel> SplitPanels { get; }

        /// <summary>
        /// Called by a panel whose shown tab changed (null when it has none left).
        /// </summary>
        void OnSelectedTabChanged(SplitPanelViewModel panel, SourceTabViewModel selectedTab);
    }
}
