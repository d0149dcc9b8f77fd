using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Split
{
    /// <summary>
    /// One split panel: its source tabs, the connect button and closing the panel (DataContext: SplitPanelViewModel).
    /// </summary>
    public partial class SplitPanelView : UserControl
    {
        public SplitPanelView()
        {
            InitializeComponent();
        }
    }
}
