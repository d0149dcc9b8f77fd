using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Home
{
    /// <summary>
    /// The home sub-content: page navigation, search, page editing, schema import/export and the selected page (DataContext: HomeSubContentViewModel).
    /// </summary>
    public partial class HomeSubContentView : UserControl
    {
        public HomeSubContentView()
        {
            InitializeComponent();
        }
    }
}
