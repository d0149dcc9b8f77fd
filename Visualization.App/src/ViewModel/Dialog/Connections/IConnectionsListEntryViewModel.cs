using Visualization.App.Model.ConnectionEstablishment;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// An entry of one of the connection lists (favorites, recent, discovered) that can be selected
    /// and connected to.
    /// </summary>
    internal interface IConnectionsListEntryViewModel
    {
        bool IsSelected { get; set; }

        ConnectionSettings GetConnectSettings();
    }
}
