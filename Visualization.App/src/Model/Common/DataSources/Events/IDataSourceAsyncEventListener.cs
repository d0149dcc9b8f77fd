/*
 * Async callbacks for data source events: removal, a removal request, and an addition that returns
 * a bool.
 */
using System.Threading.Tasks;

namespace Visualization.App.Model.Common.DataSources.Events;

internal interface IDataSourceAsyncEventListener
{
    Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs);
    Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs);
    Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs);
}
