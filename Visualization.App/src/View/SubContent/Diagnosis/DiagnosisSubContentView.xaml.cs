using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Diagnosis
{
    /// <summary>
    /// The diagnosis sub-content: the sub-menu (errors, counters, IP cameras, quick access) and the selected sub-view (DataContext: DiagnosisSubContentViewModel).
    /// </summary>
    public partial class DiagnosisSubContentView : UserControl
    {
        public DiagnosisSubContentView()
        {
            InitializeComponent();
        }
    }
}
