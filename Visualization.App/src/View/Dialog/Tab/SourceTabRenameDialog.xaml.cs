/*
 * A dialog UserControl with a construct-only code side: the XAML markup supplies its whole
 * content, and nothing here keeps state or reacts to events.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.Dialog.Tab;

namespace Visualization.App.View.Dialog.Tab;

/// <summary>
///     Interaction logic for SourceTabRenameDialog.xaml
/// </summary>
public partial class SourceTabRenameDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="SourceTabRenameDialog" />
    public SourceTabRenameDialog()
    {
        InitializeComponent();
    }


    #endregion
}
