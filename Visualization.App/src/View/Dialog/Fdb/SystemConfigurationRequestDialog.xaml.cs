/*
 * A dialog UserControl that only constructs itself from XAML; no event handlers or fields are
 * defined here, so behavior changes belong in the markup.
 */
using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.Dialog.Fdb;

namespace Visualization.App.View.Dialog.Fdb
{
    /// <summary>
    ///     Interaction logic for SystemConfigurationRequestDialog.xaml
    /// </summary>
    public partial class SystemConfigurationRequestDialog : UserControl
    {
        #region c'tor(s)

        /// <inheritdoc cref="SystemConfigurationRequestDialog" />
        public SystemConfigurationRequestDialog()
        {
            InitializeComponent();
        }


        #endregion
    }
}
