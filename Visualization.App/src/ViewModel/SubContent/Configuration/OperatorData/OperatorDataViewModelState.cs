namespace Visualization.App.ViewModel.SubContent.Configuration.OperatorData;

/// <summary>
/// What the operator data view model is busy with.
/// </summary>
internal enum OperatorDataViewModelState
{
    Default,
    RefreshingValues,
    SavingValues,
}
