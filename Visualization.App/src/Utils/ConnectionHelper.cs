/*
 * Resolves a boiler connection from its cache key through one shared instance that holds a
 * dictionary built from the connections manager's available connections. The dictionary is rebuilt
 * on lookup only when it is marked dirty: when the manager raises AvailableConnectionsChanged, or
 * when 30 seconds have passed since the last rebuild. The flag, dictionary and timestamp are only
 * touched under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Caching;
using Communication.Connection;
using Communication.Manager;
using GalaSoft.MvvmLight.Ioc;
using Logging;

namespace Visualization.App.Utils
{
    internal sealed class ConnectionHelper
    {
        private const int IS_DIRTY_AFTER_SEC = 30;
        private readonly IBoilerConnectionsManager _connectionsManager;

        internal static ConnectionHelper Instance { get; } = new ConnectionHelper();

        private bool _isDirty = true;

        private Dictionary<CacheKey, IBoilerConnection> _connectionsMap = new Dictionary<CacheKey, IBoilerConnection>();

        private readonly object _connectionsMapLock = new object();
        /// <summary>
        /// Starting at the Unix epoch makes the first lookup count as stale, in addition to the
        /// initial dirty flag.
        /// </summary>
        private DateTime _lastUpdateTimestamp = DateTime.UnixEpoch;

        private ConnectionHelper()
        {
            _connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            _connectionsManager.AvailableConnectionsChanged += () =>
            {
                lock(_connectionsMapLock)
                {
                    _isDirty = true;
                }
            };
        }

        internal IBoilerConnection GetBoilerConnectionFromCacheKey(CacheKey cacheKey)
        {
            try
            {
                lock(_connectionsMapLock)
                {
                    // this is a workaround as BoilerConnection was not "locked" even though CacheKey was constant (for now it is)
                    var now = DateTime.Now;
                    var dt = now - _lastUpdateTimestamp;
                    // Example: after a rebuild at 10:00:00, a lookup at 10:00:29 reuses the map
                    // and one at 10:00:30 rebuilds it.
                    if(dt.TotalSeconds >= IS_DIRTY_AFTER_SEC)
                    {
                        _isDirty = true;
                    }
                    if(_isDirty)
                    {
                        // ToDictionary throws on duplicate cache keys; the exception then skips
                        // the next two lines, so the flag stays set and the next lookup retries
                        // the rebuild.
                        _connectionsMap = _connectionsManager.AvailableConnections.Values.ToDictionary(x => x.CacheKey, x => x);
                        _isDirty = false;
                        _lastUpdateTimestamp = DateTime.Now;
                    }
                    if(_connectionsMap.TryGetValue(cacheKey, out var conn))
                    {
                        return conn;
                    }
                }
                return null;
            }
            catch(Exception exc) when (exc is InvalidOperationException || exc is ArgumentNullException)
            {
                Logger.Default().Warn($"Did not find connection with ConnectionCacheKey {cacheKey}");
                return null;
            }
            catch(Exception exc)
            {
                Logger.Default().Warn($"Did not find connection with ConnectionCacheKey {cacheKey}", exc);
                return null;
            }
        }
    }
}
