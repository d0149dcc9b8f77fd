namespace Visualization.App.ViewModel.SubContent.Configuration;

/// <summary>
/// The sub-menus of the configuration sub-content.
/// </summary>
internal enum ConfigurationSubContentNavigationState
{
    ConfigurationFile,
    FactoryReset,
    OpcSettings,
    OperatorData,
}
