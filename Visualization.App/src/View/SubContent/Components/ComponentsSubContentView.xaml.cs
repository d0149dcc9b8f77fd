using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.SubContent.Components;

namespace Visualization.App.View.SubContent.Components
{
    /// <summary>
    /// The components sub-content (also input/output diagnosis): component tree with search and sidebar, and the values of the selected entry with their edit dialogs (DataContext: ComponentsSubContentViewModel or InputOutputDiagnosisSubContentViewModel).
    /// </summary>
    public partial class ComponentsSubContentView : UserControl
    {
        public ComponentsSubContentView()
        {
            InitializeComponent();
        }

        // TreeView.SelectedItem cannot be bound, so the selected tree entry is handed to the view model.
        private void ComponentsTree_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is ComponentsSubContentViewModel viewModel && e.NewValue is IComponentMenuTreeItemViewModel entry)
            {
                viewModel.SelectedSubComponentEntry = entry;
            }
        }
    }
}
