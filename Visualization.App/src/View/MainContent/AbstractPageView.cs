using System.Windows.Controls;

namespace Visualization.App.View.MainContent
{
    /// <summary>
    /// Base of the views of the home pages (dashboard, schema pages); each names its page.
    /// </summary>
    public abstract class AbstractPageView : UserControl
    {
        public string SchemaName { get; set; }
    }
}
