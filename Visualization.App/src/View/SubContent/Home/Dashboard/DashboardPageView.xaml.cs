/*
 * Code-behind for the dashboard page, which builds its XAML content and sets its schema name.
 */
using System.Windows.Controls;
using Visualization.App.View.MainContent;

namespace Visualization.App.View.SubContent.Home.Dashboard
{
    /// <summary>
    /// Interaction logic for DashboardPageView.xaml
    /// </summary>
    public partial class DashboardPageView : AbstractPageView
    {
        public DashboardPageView()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, once the XAML tree exists.
            SchemaName = "Dashboard";
        }
    }
}
