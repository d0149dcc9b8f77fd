/*
 * A dialog UserControl that just builds its XAML content; it defines no handlers or state in code.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Visualization.App.View.Dialog.ProtocolMetaData;

/// <summary>
///     Interaction logic
/// </summary>
public partial class ProtocolMetaDataDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="ProtocolMetaDataDialog" />
    public ProtocolMetaDataDialog()
    {
        InitializeComponent();
    }

    #endregion
}
