using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog to change the credentials and permissions of a
/// user profile.
/// </summary>
public partial class ChangeUserDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ChangeUserDialog"/> class.
    /// </summary>
    public ChangeUserDialog()
    {
        // Loads this panel's XAML markup; named child elements cannot be accessed before this
        // call.
        InitializeComponent();
    }
}
