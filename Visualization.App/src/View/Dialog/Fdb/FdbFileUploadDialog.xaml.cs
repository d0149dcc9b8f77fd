/*
 * A dialog UserControl whose code does nothing beyond construction; layout and bindings come
 * entirely from its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.Dialog.Fdb;

namespace Visualization.App.View.Dialog.Fdb
{
    /// <summary>
    ///     Interaction logic
    /// </summary>
    public partial class FdbFileUploadDialog : UserControl
    {
        #region c'tor(s)

        /// <inheritdoc cref="FdbFileUploadDialog" />
        public FdbFileUploadDialog()
        {
            // Builds the element tree from that markup.
            InitializeComponent();
        }

        #endregion
    }
}
