using System.Windows.Controls;

namespace Visualization.App.View.Dialog.DialogService;

/// <summary>
/// UserControl that represents the content section of the modal dialog that is shown when a new boiler is created. The
/// dialog informs the user about the customer and boiler ID of the new boiler.
/// </summary>
internal partial class GetCustomerAndBoilerIdsDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GetCustomerAndBoilerIdsDialog"/> class.
    /// </summary>
    public GetCustomerAndBoilerIdsDialog()
    {
        // Loads the compiled XAML for this content section; its named elements are null until this
        // call returns.
        InitializeComponent();
    }
}
