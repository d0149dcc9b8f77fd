using System.Windows.Controls;

namespace Visualization.App.View.SubContent.StatusBar
{
    /// <summary>
    /// The status bar of a source tab: connection status, version, uptime and boiler status (DataContext: StatusBarViewModel).
    /// </summary>
    public partial class StatusBarView : UserControl
    {
        public StatusBarView()
        {
            InitializeComponent();
        }
    }
}
