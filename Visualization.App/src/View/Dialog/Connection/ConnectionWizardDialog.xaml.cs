using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection;

/// <summary>
/// UserControl that represents the content section of the modal dialog to create a new connection.
/// It describes the connection establishment process arranged in multiple steps.
/// </summary>
public partial class ConnectionWizardDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionWizardDialog"/> class.
    /// </summary>
    public ConnectionWizardDialog()
    {
        // Loads the XAML content of the wizard panel; named elements are available only after this
        // call.
        InitializeComponent();
    }
}
