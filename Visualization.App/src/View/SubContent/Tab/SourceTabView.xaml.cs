using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Tab
{
    /// <summary>
    /// The content of one source tab: side menu, file header, forcing switch, the current sub-content and the status bar (DataContext: SourceTabViewModel).
    /// </summary>
    public partial class SourceTabView : UserControl
    {
        public SourceTabView()
        {
            InitializeComponent();
        }
    }
}
