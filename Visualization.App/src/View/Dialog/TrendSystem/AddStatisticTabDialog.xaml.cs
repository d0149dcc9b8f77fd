/*
 * Code-behind for a user control that serves as dialog content; it only loads its XAML layout.
 */
using System.Windows.Controls;
using Visualization.App.ViewModel.Dialog;
namespace Visualization.App.View.Dialog.TrendSystem
{
    /// <summary>
    /// Interaction logic for AddStatisticTabDialog.xaml
    /// </summary>
    public partial class AddStatisticTabDialog : UserControl
    {
        public AddStatisticTabDialog()
        {
            InitializeComponent();
        }
    }
}
