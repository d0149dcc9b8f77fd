namespace Visualization.App.ViewModel.SubContent.Components;

/// <summary>
/// What a component tree is built for; the view model factories choose the components, the
/// value view models and the reload behaviour by it.
/// </summary>
internal enum ComponentsUseCase
{
    Default,
    SimpleParameters,
    AdvancedParameters,
    InputOutputDiagnosisView,
    OpcStaticNodesEditor,
    SchemaItemEditor,
    TrendSystemView,
}
