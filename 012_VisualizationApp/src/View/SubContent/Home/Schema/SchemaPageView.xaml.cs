using Visualization.App.View.MainContent;

namespace Visualization.App.View.SubContent.Home.Schema
{
    /// <summary>
    /// The view of a schema page (DataContext: SchemaPageViewModel).
    /// </summary>
    public partial class SchemaPageView : AbstractPageView
    {
        public SchemaPageView()
        {
            InitializeComponent();
        }
    }
}
