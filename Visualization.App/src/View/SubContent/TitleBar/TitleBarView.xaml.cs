using System.Windows.Controls;

namespace Visualization.App.View.SubContent.TitleBar
{
    /// <summary>
    /// The title bar: user, auto-export and OPC UA state, FDB actions, settings and window buttons (DataContext: TitleBarViewModel).
    /// </summary>
    public partial class TitleBarView : UserControl
    {
        public TitleBarView()
        {
            InitializeComponent();
        }
    }
}
