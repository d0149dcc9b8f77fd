using System.Collections.Generic;
using System.Linq;
using Visualization.App.Model.TrendSystem.Service.Callbacks;

namespace Visualization.App.Model.TrendSystem.Service.Subscription
{
    /// <summary>
    /// Per-observer record of which value ids it follows in each source. It has no lock, so callers
    /// must not run updates on it from several threads at once.
    /// </summary>
    internal class TrendDataLoaderServiceSubscription
    {
        // holds all value ids for one source that are currently subscribed
        private readonly Dictionary<string, List<string>> _subscribedValueIdsPerSource;


        // the observer issuing the subscription    
        public ITrendUpdatesObserver Observer { get; }

        // subscribed objects
        public IReadOnlyDictionary<string, List<string>> SubscribedValueIdsPerSource => _subscribedValueIdsPerSource;


        public TrendDataLoaderServiceSubscription(ITrendUpdatesObserver observer)
        {
            Observer = observer;
            _subscribedValueIdsPerSource = new Dictionary<string, List<string>>();
        }


        /// <summary>
        /// Update this subscription by adding or removing
        /// value ids.
        /// </summary>
        /// <param name="changeInfo">The subscription change info.</param>
        /// <returns>A list of all value ids that are newly subscribed due to the operation.</returns>
        public IReadOnlyList<string> UpdateSubscription(TrendSubscriptionChangeInfo changeInfo)
        {
            void UnsubscribeValueIds()
            {
                if (!_subscribedValueIdsPerSource.ContainsKey(changeInfo.SourceId))
                {
                    return;
                }

                // Every id in the change is removed from the list, including repeated ones.
                _subscribedValueIdsPerSource[changeInfo.SourceId].RemoveAll(x => changeInfo.ValueIds.Contains(x));

                // A source left with no ids is dropped, so an entry in the map always means at
                // least one id is subscribed.
                if (_subscribedValueIdsPerSource[changeInfo.SourceId].Count == 0)
                {
                    _subscribedValueIdsPerSource.Remove(changeInfo.SourceId);
                }
            }

            IReadOnlyList<string> SubscribeValueIds()
            {
                if (!_subscribedValueIdsPerSource.TryGetValue(changeInfo.SourceId, out var currentIds))
                {
                    // A first subscription for a source returns the incoming ids unchanged. Any
                    // duplicates in the change are stored and returned as they are.
                    _subscribedValueIdsPerSource.Add(changeInfo.SourceId, changeInfo.ValueIds.ToList());
                    return changeInfo.ValueIds;
                }

                // Only ids not yet held are reported as new. Repeats within the change itself are
                // not filtered out.
                var newlySubscribedIds = changeInfo.ValueIds.Where(x => !currentIds.Contains(x)).ToList();

                if (newlySubscribedIds.Count > 0)
                {
                    currentIds.AddRange(newlySubscribedIds);
                }

                return newlySubscribedIds;
            }

            switch (changeInfo.Mode)
            {
                case TrendSubscriptionChangeInfo.SubscriptionMode.Subscribe:
                    return SubscribeValueIds();

                case TrendSubscriptionChangeInfo.SubscriptionMode.Unsubscribe:
                // Any mode value that is not Subscribe is handled as an unsubscribe, and it never
                // reports new ids.
                default:
                    UnsubscribeValueIds();
                    return new List<string>(0); // a bit dirty but should not cause problems
            }
        }


        /// <summary>
        /// Removes all value ids currently subscribed for the provided source.
        /// Should be called whenever a source ceases to exist for further updates or
        /// data. The source will no longer be tracked.
        /// </summary>
        /// <param name="sourceId">The ID of the source to not track anymore.</param>
        public void RemoveSource(string sourceId)
        {
            _subscribedValueIdsPerSource.Remove(sourceId);
        }
    }

    internal readonly struct TrendSubscriptionChangeInfo
    {
        public string SourceId { get; }
        public IReadOnlyList<string> ValueIds { get; }
        public SubscriptionMode Mode { get; }


        public TrendSubscriptionChangeInfo(string sourceId, SubscriptionMode mode, IReadOnlyList<string> valueIds)
        {
            SourceId = sourceId;
            ValueIds = valueIds;
            Mode = mode;
        }


        public enum SubscriptionMode
        {
            Subscribe = 0,
            Unsubscribe = 1,
        }
    }
}
