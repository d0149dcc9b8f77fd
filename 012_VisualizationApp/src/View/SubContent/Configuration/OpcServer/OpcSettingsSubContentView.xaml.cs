using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Configuration.OpcServer
{
    /// <summary>
    /// OPC server settings: the values available for mapping, the mapping items, apply, import, export and the server URL (DataContext: OpcSettingsSubContentViewModel).
    /// </summary>
    public partial class OpcSettingsSubContentView : UserControl
    {
        public OpcSettingsSubContentView()
        {
            InitializeComponent();
        }
    }
}
