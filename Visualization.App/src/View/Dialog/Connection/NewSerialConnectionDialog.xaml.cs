using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog to configure or validate a
/// serial connection configuration entry.
/// </summary>
public partial class NewSerialConnectionDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NewSerialConnectionDialog"/> class.
    /// </summary>
    public NewSerialConnectionDialog()
    {
        // Loads the XAML layout of the serial settings panel; named elements are null before this
        // call.
        InitializeComponent();
    }
}
