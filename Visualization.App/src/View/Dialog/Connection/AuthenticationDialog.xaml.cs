using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog to enter credentials of the current user profile.
/// </summary>
public partial class AuthenticationDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationDialog"/> class.
    /// </summary>
    public AuthenticationDialog()
    {
        // Builds the XAML content of the credentials panel; named elements exist only after this
        // call.
        InitializeComponent();
    }
}
