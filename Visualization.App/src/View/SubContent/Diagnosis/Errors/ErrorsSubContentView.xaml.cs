using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Diagnosis.Errors
{
    /// <summary>
    /// The error log: severity filters, the entries with acknowledging, and the error log export (DataContext: ErrorsSubContentViewModel).
    /// </summary>
    public partial class ErrorsSubContentView : UserControl
    {
        public ErrorsSubContentView()
        {
            InitializeComponent();
        }
    }
}
