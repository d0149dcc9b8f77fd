/*
 * A dialog UserControl whose code only runs InitializeComponent; every element and binding it has
 * is declared in XAML, with no handlers or state here.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.Dialog.Schema;

namespace Visualization.App.View.Dialog.Schema;

/// <summary>
///     Interaction logic for SchemaPageRenameDialog.xaml
/// </summary>
public partial class SchemaPageRenameDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="SchemaPageRenameDialog" />
    public SchemaPageRenameDialog()
    {
        InitializeComponent();
    }


    #endregion
}
