/*
 * A dialog UserControl whose constructor just instantiates its XAML layout; no handlers, fields or
 * other logic are added in code.
 */
using System.Windows;
using System.Windows.Controls;
using Visualization.App.View.Helper;
using Visualization.App.ViewModel.Dialog.IpCamera;

namespace Visualization.App.View.Dialog.IpCamera;

/// <summary>
///     Interaction logic
/// </summary>
public partial class EditIpCameraStreamItemDialog : UserControl
{
    #region c'tor(s)

    /// <inheritdoc cref="EditIpCameraStreamItemDialog" />
    public EditIpCameraStreamItemDialog()
    {
        InitializeComponent();
    }

    #endregion
}
