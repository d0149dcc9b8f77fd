using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Configuration;

/// <summary>
/// UserControl that represents the content section of the modal dialog to configure an OPC server item.
/// </summary>
public partial class OpcSettingsMappingItemConfigurationDialog : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="OpcSettingsMappingItemConfigurationDialog"/> class.
    /// </summary>
    public OpcSettingsMappingItemConfigurationDialog()
    {
        // Builds the XAML content of the OPC item panel; named child elements exist only after
        // this call.
        InitializeComponent();
    }
}
