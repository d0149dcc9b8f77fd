/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Visualization.App.View.TitleBar
{
    /// <summary>
    /// Interaction logic for FacilityDatabaseMenu.xaml
    /// </summary>
    public partial class FacilityDatabaseMenu : UserControl
    {
        public FacilityDatabaseMenu()
        {
            InitializeComponent();
        }
    }
}
