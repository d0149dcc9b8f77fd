namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// The state of a parameter edit dialog while it writes its value.
    /// </summary>
    public enum ParameterEditDialogStatus
    {
        Default,
        ProcessingRequest,
        Success,
        Cancelling,
        Cancelled,
        RequestFailed,
        NotAllValuesUpdated,
        ForcingNotEnabled,
    }
}
