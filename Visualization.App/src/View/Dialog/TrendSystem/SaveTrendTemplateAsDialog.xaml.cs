/*
 * A dialog UserControl whose constructor only builds the XAML-declared view; no code here handles
 * events or stores data, so its behavior lies in the markup and its data context.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.Dialog.TrendSystem;

namespace Visualization.App.View.Dialog.TrendSystem;

/// <summary>
///     Interaction logic for SaveTrendTemplateAsDialog.xaml
/// </summary>
public partial class SaveTrendTemplateAsDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="SaveTrendTemplateAsDialog" />
    public SaveTrendTemplateAsDialog()
    {
        InitializeComponent();
    }

    #endregion
}
