using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Values;
using Communication.Common.Values.Service;

namespace Communication.REST.Service
{
    /// <summary>
    /// Value data service of a REST connection. The controller pushes every value change over the
    /// WebSocket and answers reads with values, so nothing is polled: whatever arrives is passed to
    /// <see cref="Notify"/>, cached and handed to the observers.
    /// </summary>
    internal sealed class DataService : AbstractValueDataServiceBase
    {
        private readonly string _connectionId;

        public DataService(string connectionId, IEnumerable<IValue> initialValues)
            : base(true)
        {
            _connectionId = connectionId;

            foreach (IValue value in initialValues ?? Enumerable.Empty<IValue>())
            {
                ValueCache[value.Id] = value;
            }
        }

        /// <summary>
        /// Values older than this (e.g. older than the UI structure in use) are dropped.
        /// </summary>
        public DateTime MinValidTimestamp { get; set; } = DateTime.MinValue;

        /// <summary>Not used: values are pushed, not polled.</summary>
        public override TimeSpan RequestInterval { get; set; }

        public override string ConnectionId => _connectionId;

        /// <summary>
        /// Caches the values not older than <see cref="MinValidTimestamp"/> and notifies the observers of them.
        /// </summary>
        public void Notify(IEnumerable<IValue> values)
        {
            if (values == null)
            {
                return;
            }

            List<IValue> updates = values.Where(x => x != null && x.Timestamp >= MinValidTimestamp).ToList();
            if (updates.Count == 0)
            {
                return;
            }

            lock (ValueCacheLock)
            {
                foreach (IValue value in updates)
                {
                    ValueCache[value.Id] = value;
                }
            }

            NotifyObservers(updates);
        }

        protected override void OnEnable()
        {
        }

        protected override void OnDisable()
        {
        }

        protected override void OnSubscriptionsChanged(IReadOnlyList<string> oldIdsOfInterest, IReadOnlyList<string> currentIdsOfInterest)
        {
        }
    }
}
