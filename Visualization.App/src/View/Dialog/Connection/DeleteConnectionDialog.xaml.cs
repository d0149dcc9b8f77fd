using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog to delete an existing connection entry.
/// </summary>
public partial class DeleteConnectionDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteConnectionDialog"/> class.
    /// </summary>
    public DeleteConnectionDialog()
    {
        // Loads this panel's XAML markup; named elements cannot be used before this call.
        InitializeComponent();
    }
}
