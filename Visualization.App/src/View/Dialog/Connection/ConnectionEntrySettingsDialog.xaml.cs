using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog to create a new connection entry or edit
/// an existing one.
/// </summary>
public partial class ConnectionEntrySettingsDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionEntrySettingsDialog"/> class.
    /// </summary>
    public ConnectionEntrySettingsDialog()
    {
        // Creates the XAML-defined element tree of this panel; named elements are unset before
        // this call.
        InitializeComponent();
    }
}
