/*
 * A dialog UserControl with no code-side logic: its constructor only builds the content declared
 * in the XAML, and it keeps no state.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Visualization.App.ViewModel.Dialog.DialogService;

namespace Visualization.App.View.Dialog.DialogService
{
    /// <summary>
    ///     Interaction logic for ChooseImportTrendDialog.xaml
    /// </summary>
    public partial class ChooseImportTrendDialog : UserControl
    {
        #region c'tor(s)

        /// <inheritdoc cref="ChooseImportTrendDialog"/>
        public ChooseImportTrendDialog()
        {
            // Must run before anything touches named elements.
            InitializeComponent();
        }

        #endregion
    }
}
