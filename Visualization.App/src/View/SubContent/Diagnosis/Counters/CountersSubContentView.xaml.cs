using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Diagnosis.Counters
{
    /// <summary>
    /// The counters, each shown through CounterValueDataTemplateSelector (plain or with progress bar) (DataContext: CountersSubContentViewModel).
    /// </summary>
    public partial class CountersSubContentView : UserControl
    {
        public CountersSubContentView()
        {
            InitializeComponent();
        }
    }
}
