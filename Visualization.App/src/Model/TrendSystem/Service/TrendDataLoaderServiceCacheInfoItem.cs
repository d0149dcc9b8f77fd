using Common.Data;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Visualization.App.Model.TrendSystem.Service
{
    /// <summary>
    /// Holds info about data loaded by <see cref="TrendDataLoaderService"/> internally.
    /// Not to be reveiled to API consumers.
    /// </summary>
    internal class TrendDataLoaderServiceCacheInfoItem
    {
        // setting this ensures no unnecessary load from db if e.g.
        // new range is set that is fully contained in an old range
        // and we already got the data loaded form this source
        // set by load service, read by cache manager
        public TimeStampRange AlreadyProvidedRange { get; set; } = TimeStampRange.NULL_RANGE;


        // these ids should be considered when loading new values
        // and therefore bypass any cache-thresholds
        private readonly Dictionary<string, List<string>> _newlySubscribedIds = new(1);
        private readonly object _lock = new();


        /// <summary>
        /// This method should be called whenever new value ids are subscribed to the source
        /// the cache per series handles.
        /// </summary>
        /// <param name="sourceId">The series to subscribe to new value ids.</param>
        /// <param name="valueIds">All newly subscribed value ids.</param>
        public void AddNewSubscribedValueIds(string sourceId, IReadOnlyList<string> valueIds)
        {
            // An empty list is dropped here, so no source key is ever stored with no ids, and a
            // later take only reports sources that really gained ids.
            if (valueIds.Count == 0)
            {
                return;
            }

            lock (_lock)
            {
                // When the source already has pending ids, only ids not yet pending are appended.
                // The list stays free of duplicates and keeps the order in which ids first
                // arrived.
                if (_newlySubscribedIds.TryGetValue(sourceId, out var idsList))
                {
                    foreach (var id in valueIds)
                    {
                        if (!idsList.Contains(id))
                        {
                            idsList.Add(id);
                        }
                    }

                    return;
                }

                // A new source gets a deduplicated copy of the ids, so later changes to the
                // caller's list do not reach the pending set.
                _newlySubscribedIds.Add(sourceId, valueIds.Distinct().ToList());
            }
        }


        /// <summary>
        /// Returns an immutable copy of the new ids collection and clears the currently held
        /// data.
        /// </summary>
        /// <param name="newSubscribed">Result as a readonly dictionary of string to span.</param>
        /// <returns>True, when there were new value ids, False otherwise.</returns>
        public bool TryGetNewSubscribedValueIds(out IReadOnlyDictionary<string, List<string>> newSubscribed)
        {
            lock (_lock)
            {
                if (_newlySubscribedIds.Count != 0)
                {
                    // The snapshot is taken before the clear, so the caller keeps its entries. Ids
                    // added after this call land in the now empty dictionary and show up on the
                    // next take.
                    newSubscribed = _newlySubscribedIds.ToImmutableDictionary();
                    _newlySubscribedIds.Clear();
                    return true;
                }

                newSubscribed = null;
                return false;
            }
        }


        /// <summary>
        /// Drops pending ids and forgets the provided range, so the next load cannot skip any part
        /// of a range as already loaded.
        /// </summary>
        public void Reset()
        {
            lock(_lock)
            {
                _newlySubscribedIds.Clear();
                AlreadyProvidedRange = TimeStampRange.NULL_RANGE;
            }
        }
    }
}
