/*
 * A dialog UserControl that only loads its XAML-defined content; it has no further code-side
 * behavior.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Visualization.App.View.Dialog.Licensing;

/// <summary>
///     Interaction logic
/// </summary>
public partial class SelectLicenseDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="SelectLicenseDialog" />
    public SelectLicenseDialog()
    {
        InitializeComponent();
    }

    #endregion
}
