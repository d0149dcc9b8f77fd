/*
 * A dialog UserControl whose constructor only builds its XAML-declared content; it adds no
 * handlers, fields or state, so all behavior lives in the markup and whatever DataContext it
 * receives.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.Dialog.DialogService;

namespace Visualization.App.View.Dialog.DialogService;

/// <summary>
///     Interaction logic for ConfirmUnpairDeviceOnCertificateMismatchDialog.xaml
/// </summary>
internal partial class ConfirmUnpairDeviceOnCertificateMismatchDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="ConfirmUnpairDeviceOnCertificateMismatchDialog" />
    public ConfirmUnpairDeviceOnCertificateMismatchDialog()
    {
        InitializeComponent();
    }

    #endregion
}
