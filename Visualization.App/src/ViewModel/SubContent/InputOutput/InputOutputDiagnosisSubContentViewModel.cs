/*
 * Reuses the components sub-content view model unchanged, passing every constructor argument
 * straight to the base class; the only difference is the navigation state it reports.
 */
namespace Visualization.App.ViewModel.SubContent.InputOutput;

internal class InputOutputDiagnosisSubContentViewModel
	: Components.ComponentsSubContentViewModel
{
	public InputOutputDiagnosisSubContentViewModel(
		Model.Common.DataSources.Info.AbstractDataSourceInfo tabSourceInfo,
		ViewState.Data.Bundle savedInstance,
		ZENROVEX.MVVM.Navigation.INavigationController navigationController,
		ZENROVEX.MVVM.Navigation.IBusyController busyController)
		: base(
			  tabSourceInfo,
			  savedInstance,
			  navigationController,
			  busyController)
	{
	}

	/// <summary>
	/// This override is the only member the class adds, so it tags the view as input/output
	/// diagnosis.
	/// </summary>
	public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.InputOutputDiagnosis;
}
