using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Configuration.Transfer
{
    /// <summary>
    /// File transfer: download the system configuration from the device or upload one to it (DataContext: FileTransferSubContentViewModel).
    /// </summary>
    public partial class FileTransferSubContentView : UserControl
    {
        public FileTransferSubContentView()
        {
            InitializeComponent();
        }
    }
}
