/*
 * A dialog UserControl that does no more than build its content from XAML at construction; it
 * holds no fields and defines no event handlers.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.Dialog.TrendSystem;

namespace Visualization.App.View.Dialog.TrendSystem
{
    /// <summary>
    ///     Interaction logic for StatisticTabRenameDialog.xaml
    /// </summary>
    public partial class StatisticTabRenameDialog : UserControl
    {
        #region c'tor(s)

        /// <inheritdoc cref="StatisticTabRenameDialog" />
        public StatisticTabRenameDialog()
        {
            // Builds the markup's elements.
            InitializeComponent();
        }


        #endregion
    }
}
