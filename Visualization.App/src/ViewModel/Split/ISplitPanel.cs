using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources.Manager;

namespace Visualization.App.ViewModel.Split
{
    /// <summary>
    /// One panel of the split screen; the connection wizard puts the tab of a new connection here.
    /// </summary>
    internal interface ISplitPanel
    {
        /// <summary>
        /// Opens a tab for the connected source and tells the connection that its tab is shown.
        /// </summary>
        Task AddConnectionTabAsync(ConnectResult connectResult);
    }
}
