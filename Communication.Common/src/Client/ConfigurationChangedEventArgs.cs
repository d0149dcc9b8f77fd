/*
 * Carries the details of one configuration change (reason, connection, controller type, old and
 * new software version) together with a lock-guarded set of keys. Several handlers can use that
 * set to record and check which of them has already processed the same event instance.
 */
using System;
using System.Collections.Generic;
using Communication.Common.Data;
using Common;
using Version = Communication.Common.Data.Version;

namespace Communication.Common.Client
{
    /// <summary>
    /// Event arguments for configuration changed event.
    /// </summary>
    public class ConfigurationChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Keys recorded by SetHandledBy; the set makes adding the same key again a no-op.
        /// </summary>
        private readonly HashSet<string> _handledByKeys = new HashSet<string>();
        private readonly object _handledByKeysLock = new object();

        public string ConnectionId { get; internal set; } = null!;
        
        public BoilerControllerType ControllerType { get; internal set; }
        
        public EventReason Reason { get; }

        /// <summary>
        /// Stays Version.ZeroVersion unless an object initializer sets it.
        /// </summary>
        public Version OldSoftwareVersion { get; init; } = Version.ZeroVersion;

        public Version NewSoftwareVersion { get; init; } = Version.ZeroVersion;

        public ConfigurationChangedEventArgs(EventReason reason)
        {
            Reason = reason;
        }

        /// <summary>
        /// A null or empty key throws ArgumentNullException, not only null; the lock lets handlers
        /// on different threads mark the same event safely.
        /// </summary>
        public void SetHandledBy(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }
            lock (_handledByKeysLock)
            {
                _handledByKeys.Add(key);
            }
        }

        /// <summary>
        /// Uses the same lock as SetHandledBy, so a key added on another thread is seen once that
        /// call has returned.
        /// </summary>
        public bool IsHandledBy(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }
            lock (_handledByKeysLock)
            {
                return _handledByKeys.Contains(key);
            }
        }
    }
}
