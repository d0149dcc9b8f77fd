using Communication.Common.Client;

namespace Communication.Common.Values.Service;

/// <summary>
/// Delivers live values of one connection to the observers that subscribed to their ids, and
/// keeps the last value of each id.
/// </summary>
public interface IValueDataService : IDisposable
{
    /// <summary>
    /// When an observer is notified. The app names the two modes several ways; those names are
    /// aliases of the same member.
    /// </summary>
    enum NotifyMode
    {
        /// <summary>Only when one of the subscribed values arrived.</summary>
        OnChangesOnly = 0,
        OnlyChangedValues = OnChangesOnly,
        OnValueChange = OnChangesOnly,
        ValueChanged = OnChangesOnly,
        OnUpdate = OnChangesOnly,

        /// <summary>At every request cycle, even when none of the subscribed values arrived.</summary>
        RequestedSamplingRate,
        All = RequestedSamplingRate,
        OnPostEmitterCycle = RequestedSamplingRate,

        /// <summary>Marks events an observer raises for itself.</summary>
        Observer,
    }

    TimeSpan RequestInterval { get; set; }

    string ConnectionId { get; }

    IReadOnlyList<string> CurrentSubscribedValueIds { get; }

    void Register(IValueObserver observer, NotifyMode notifyMode = NotifyMode.OnChangesOnly);

    void UnregisterObserver(IValueObserver observer);

    void UpdateSubscriptionAdd(IValueObserver observer, IReadOnlyCollection<string> valueIds);

    void UpdateSubscriptionRemove(IValueObserver observer, IReadOnlyCollection<string> valueIds);

    void NotifyObservers(ConnectionStatusChangedEventArgs connectionStatusChangedEvent);

    void ClearCache();

    bool TryGetCachedValue(string valueId, out IValue? cachedValue);
}
