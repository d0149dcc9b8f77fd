using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Configuration.OperatorData
{
    /// <summary>
    /// Operator data: customer, address, manufacturer and (legacy) boiler and fuel data, with save (DataContext: OperatorDataSubContentViewModel).
    /// </summary>
    public partial class OperatorDataSubContentView : UserControl
    {
        public OperatorDataSubContentView()
        {
            InitializeComponent();
        }
    }
}
