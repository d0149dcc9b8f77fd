using System.Collections.Generic;

namespace Communication.Common.Values.Service;

/// <summary>
///     A data object containing configuration info regarding a <see cref="IValueObserver" /> registered for notifications.
/// </summary>
internal class ValueDataServiceSubscription
{
    /// <summary>
    /// Kept as a list so ids stay in insertion order; AddIds keeps them unique.
    /// </summary>
    private readonly List<string> _subscribedIds;

    /// <summary>
    ///     Create a new instance of <see cref="ValueDataServiceSubscription" />.
    /// </summary>
    /// <param name="observer">The observer to be registered.</param>
    /// <param name="mode">The value data service notification mode.</param>
    public ValueDataServiceSubscription(IValueObserver observer, IValueDataService.NotifyMode mode)
    {
        Observer = observer;
        _subscribedIds = new List<string>();
        NotifyMode = mode;
    }

    /// <summary>
    ///     Gets the id's the observer is interested in.
    /// </summary>
    public IReadOnlyCollection<string> SubscribedIds => _subscribedIds;

    /// <summary>
    ///     Gets the observer to be notified.
    /// </summary>
    public IValueObserver Observer { get; }

    /// <summary>
    ///     Gets/sets the <see cref="IValueDataService.NotifyMode" />.
    /// </summary>
    public IValueDataService.NotifyMode NotifyMode { get; set; }

    /// <summary>
    ///     Add the specified <paramref name="ids" /> to the subscription that shall be notified.
    /// </summary>
    /// <param name="ids">The value ids to request.</param>
    public void AddIds(IEnumerable<string> ids)
    {
        // Contains on a list makes each add linear, so adding n ids to m existing ones costs about
        // n times m checks.
        foreach (var i in ids)
            if (!_subscribedIds.Contains(i))
                _subscribedIds.Add(i);
    }

    /// <summary>
    ///     Remove the specified <paramref name="ids" /> from the subscription.
    /// </summary>
    /// <param name="ids">The value ids no longer of interest.</param>
    public void RemoveIds(IEnumerable<string> ids)
    {
        foreach (var i in ids)
            _subscribedIds.Remove(i);
    }
}
