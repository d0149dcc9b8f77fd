using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Configuration
{
    /// <summary>
    /// The configuration sub-content: the sub-menu (file, operator data, factory reset, OPC server) and the selected sub-view (DataContext: ConfigurationSubContentViewModel).
    /// </summary>
    public partial class ConfigurationSubContentView : UserControl
    {
        public ConfigurationSubContentView()
        {
            InitializeComponent();
        }
    }
}
