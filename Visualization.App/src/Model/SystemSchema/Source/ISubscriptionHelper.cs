using System;
using System.Collections.Generic;

namespace Visualization.App.Model.SystemSchema.Source
{
    /// <summary>
    /// Keeps value subscriptions across connections, counting subscribers per value.
    /// </summary>
    internal interface ISubscriptionHelper : IDisposable
    {
        void AddSubscription(ConnectionAndValueKey key);

        void AddSubscriptionRange(IEnumerable<ConnectionAndValueKey> subscriptions);

        void RemoveSubscription(ConnectionAndValueKey key);

        void ClearSubscriptions();
    }
}
