namespace Visualization.App.ViewModel.SubContent.Diagnosis;

/// <summary>
/// The sub-menus of the diagnosis sub-content.
/// </summary>
internal enum DiagnosisSubContentNavigationState
{
    Errors,
    Counters,
    IpCameras,
    QuickAccessTools,
}
