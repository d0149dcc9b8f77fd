namespace Visualization.App.ViewModel.SubContent;

/// <summary>
/// The sub-contents of a source tab, one per side-menu entry.
/// </summary>
internal enum SubContentNavigationStateEnum
{
    Home,
    TrendSystem,
    Components,
    InputOutputDiagnosis,
    Diagnosis,
    Configuration,
}
