using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Configuration.FactoryReset
{
    /// <summary>
    /// Factory reset: material values, boiler values, EEPROM or all (DataContext: FactoryResetSubContentViewModel).
    /// </summary>
    public partial class FactoryResetSubContentView : UserControl
    {
        public FactoryResetSubContentView()
        {
            InitializeComponent();
        }
    }
}
