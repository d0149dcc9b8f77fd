using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Diagnosis.IpCamera
{
    /// <summary>
    /// The IP camera streams: add, edit, remove, import and export, each stream played in a VideoStreamControl (DataContext: IpCamerasSubContentViewModel).
    /// </summary>
    public partial class IpCamerasSubContentView : UserControl
    {
        public IpCamerasSubContentView()
        {
            InitializeComponent();
        }
    }
}
