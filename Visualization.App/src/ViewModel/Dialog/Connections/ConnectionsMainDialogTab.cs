namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// The tabs of the connections main dialog.
    /// </summary>
    public enum ConnectionsMainDialogTab
    {
        Favorites,
        Recent,
        Discovery,
    }
}
