using System.Windows.Controls;

namespace Visualization.App.View.SubContent.TrendSystem
{
    /// <summary>
    /// The trend system: statistic tabs, the trend chart with live/history controls, the trend lines of the selected tab and the trend templates (DataContext: TrendSystemSubContentViewModel).
    /// </summary>
    public partial class TrendSystemSubContentView : UserControl
    {
        public TrendSystemSubContentView()
        {
            InitializeComponent();
        }
    }
}
