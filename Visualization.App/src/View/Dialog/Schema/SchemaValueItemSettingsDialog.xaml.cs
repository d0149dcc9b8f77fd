using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Visualization.App.View.Dialog.Schema;

/// <summary>
///     Interaction logic for SchemaValueItemSettingsDialog.xaml
/// </summary>
internal partial class SchemaValueItemSettingsDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="SchemaValueItemSettingsDialog" />
    public SchemaValueItemSettingsDialog()
    {
        InitializeComponent();
    }

    #endregion

    /// <summary>
    /// A click outside the colour picker moves focus to the dialog grid, so any focused input loses
    /// focus.
    /// </summary>
    private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Don't change the focus while we're clicking in the color picker otherwise we close at the wrong moment
        if (e.Source is MaterialDesignThemes.Wpf.ColorPicker)
        {
            return;
        }

        // Takes focus away from whichever input was being edited.
        SchemaValueItemSettingsDialogGrid.Focus();
        // Marks the click as handled so it does not bubble further up the tree.
        e.Handled = true;
    }
}
