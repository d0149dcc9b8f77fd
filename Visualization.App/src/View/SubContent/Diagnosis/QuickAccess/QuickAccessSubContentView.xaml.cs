using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Diagnosis.QuickAccess
{
    /// <summary>
    /// Quick access tools: FTP client, VNC viewer and the device web interface (DataContext: QuickAccessSubContentViewModel).
    /// </summary>
    public partial class QuickAccessSubContentView : UserControl
    {
        public QuickAccessSubContentView()
        {
            InitializeComponent();
        }
    }
}
