using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog that informs an administrator that the selected
/// connection cannot be established due to insufficient license.
/// </summary>
public partial class InsufficientLicensedConnectionDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InsufficientLicensedConnectionDialog"/> class.
    /// </summary>
    public InsufficientLicensedConnectionDialog()
    {
        // Creates the XAML-defined element tree of this license notice; named elements are unset
        // before this call.
        InitializeComponent();
    }
}
