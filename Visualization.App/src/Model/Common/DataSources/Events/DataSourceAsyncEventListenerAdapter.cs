namespace Visualization.App.Model.Common.DataSources.Events;

/// <summary>
/// A listener that accepts every event and does nothing; subclasses override what they need.
/// </summary>
internal abstract class DataSourceAsyncEventListenerAdapter : IDataSourceAsyncEventListener
{
    public virtual Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs)
    {
        return Task.CompletedTask;
    }

    public virtual Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs)
    {
        return Task.CompletedTask;
    }

    public virtual Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs)
    {
        return Task.FromResult(true);
    }
}
