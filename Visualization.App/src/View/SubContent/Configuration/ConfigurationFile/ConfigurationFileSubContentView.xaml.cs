using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Configuration.ConfigurationFile
{
    /// <summary>
    /// The configuration file: its entries, direct transfer to the device and export (DataContext: ConfigurationFileSubContentViewModel).
    /// </summary>
    public partial class ConfigurationFileSubContentView : UserControl
    {
        public ConfigurationFileSubContentView()
        {
            InitializeComponent();
        }
    }
}
