using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog to configure or validate an
/// Ethernet connection configuration entry.
/// </summary>
public partial class NewEthernetConnectionDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NewEthernetConnectionDialog"/> class.
    /// </summary>
    public NewEthernetConnectionDialog()
    {
        // Loads the XAML layout of the Ethernet settings panel; named elements are null until it
        // returns.
        InitializeComponent();
    }
}
