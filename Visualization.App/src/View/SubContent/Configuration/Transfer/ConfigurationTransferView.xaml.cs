using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Configuration.Transfer
{
    /// <summary>
    /// Sends the configuration of an imported file to a compatible live connection (DataContext: ConfigurationTransferViewModel).
    /// </summary>
    public partial class ConfigurationTransferView : UserControl
    {
        public ConfigurationTransferView()
        {
            InitializeComponent();
        }
    }
}
