/*
 * Keeps the application's saved connections (history, favorites and autostart entries) in a
 * database file under the cache root, accessed through ConnectionEntryDao. Each public method
 * takes _accessLock, opens a short-lived DAO (read-only for queries, writable for changes), does
 * its work and disposes the DAO. Most methods catch exceptions, log them and return an empty list,
 * false or null instead of throwing. Separately, an in-memory table maps runtime connection IDs to
 * stored entry IDs; a connection must be registered there before its name can be set or resolved.
 * Adding an entry also trims old history and raises OnCacheKeyAbandoned for cache keys no stored
 * entry uses any more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using Communication.Common.Caching;
using Communication.Manager;
using Logging;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Connections.Dao;
using Visualization.App.Utils;
using CacheKey = Communication.Common.Caching.CacheKey;

namespace Visualization.App.Model.Connections;

internal class ConnectionEntriesModel : IConnectionEntriesModel
{
    /// <summary>
    /// Every DAO created by GetEntryDao opens this same file.
    /// </summary>
    private readonly string _dbFilePath = Path.Combine(CacheDirectoryUtil.CacheRootDir, "connections.db");

    /// <summary>
    /// Guards both the database access and _connectionEntryLookupTable. C# locks are re-entrant for
    /// the owning thread, so AddOrUpdateEntry can call GetHistoryEntries while already holding it.
    /// </summary>
    private readonly object _accessLock = new();

    /// <summary>
    /// Held only in memory, so it starts empty for every new instance and is never persisted.
    /// </summary>
    private readonly Dictionary<string, long> _connectionEntryLookupTable = new();

    public ConnectionEntriesModel()
    {
        // Runs once per instance, before any DAO in this class is opened.
        ConnectionEntryDao.MigratePendingChanges(_dbFilePath);
    }

    public event EventHandler<OnCacheKeyAbandonedEventArgs>? OnCacheKeyAbandoned;

    /// <summary>
    /// On any error the result is an empty list, so callers cannot tell "no history" from a failed
    /// read.
    /// </summary>
    public IReadOnlyList<ConnectionEntry> GetHistoryEntries(int limit)
    {
        try
        {
            lock (_accessLock)
            {
                using var dao = GetEntryDao(true);
                return dao.GetHistoryEntries(limit);
            }                
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(GetHistoryEntries)}] An exception occurred.", exc);
            return new List<ConnectionEntry>(0);
        }
    }

    public IReadOnlyList<ConnectionEntry> GetFavoriteEntries()
    {
        try
        {
            lock (_accessLock)
            {
                using var dao = GetEntryDao(true);
                return dao.GetAllFavoriteEntries();
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(GetFavoriteEntries)}] An exception occurred.", exc);
            return new List<ConnectionEntry>(0);
        }
    }

    public IReadOnlyList<ConnectionEntry> GetAutostartEntries()
    {
        try
        {
            lock (_accessLock)
            {
                using var dao = GetEntryDao(true);
                return dao.GetAllAutostartEntries();
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(GetAutostartEntries)}] An exception occurred.", exc);
            return new List<ConnectionEntry>(0);
        }
    }

    /// <summary>
    /// Unlike the other methods, exceptions here are not caught and reach the caller.
    /// </summary>
    public IReadOnlyList<CacheKey> GetAllUsedCacheKeys()
    {
        lock(_accessLock)
        {
            // Contains cache keys that are currently used by the boiler connections manager.
            var activeConnectionCacheKeys = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>()
                .AvailableConnections.Values.Select(x => x.CacheKey);

            // The DAO queries below run right away. Only the Select/Where steps are deferred.
            using var dao = GetEntryDao(true);

            // Contains cache keys of all stored history, favorite and autostart entries.
            var allUsedCacheKeys = dao.GetHistoryEntries(int.MaxValue)
                .Concat(dao.GetAllFavoriteEntries())
                .Concat(dao.GetAllAutostartEntries())
                .Select(x => Dao.CacheKey.ToConnectionCacheKey(x.CacheKey))
                .Where(x => x != null)
                .Select(x => x!.Value);

            // ToList forces the deferred chains, including the live connections query, before the
            // DAO is disposed and the lock is released. Distinct relies on the cache key's
            // equality, so a key that is both stored and active appears once.
            return allUsedCacheKeys.Concat(activeConnectionCacheKeys).Distinct().ToList();
        }
    }

    /// <inheritdoc />
    public bool AddOrUpdateEntry(ConnectionEntry entry)
    {
        // Upserts the entry, then trims history so that at most 30 entries that are neither
        // favorite nor autostart remain, reporting cache keys that become unused.
        try
        {
            lock (_accessLock)
            {
                using var dao = GetEntryDao(false);
                // If the upsert fails, no trimming happens and false is returned.
                if (!dao.UpdateOrInsertConnectionEntry(entry))
                {
                    return false;
                }

                const int maxNumberEntries = 30; 
                // Re-enters the lock through GetHistoryEntries, which opens its own read-only DAO.
                // That method returns an empty list on error, so a failed read skips trimming.
                // Example: 33 plain history entries give deleteEntriesCount 3, so the three with
                // the oldest LastUsed are removed.
                var allEntries =
                    GetHistoryEntries(int.MaxValue).Where(x => x is { IsAutostart: false, IsFavorite: false }).OrderBy(x => x.LastUsed)
                        .ToList();
                if (allEntries.Count > maxNumberEntries)
                {
                    Logger.Default().Info($"Maximum amount of history entries reached ({allEntries.Count} entries).");

                    // Delete as many entries until the maximum amount is reached.
                    var deleteEntriesCount = allEntries.Count - maxNumberEntries;
                    // Favourite and autostart entries keep their cache keys in use.
                    var keptEntries = dao.GetAllFavoriteEntries().Concat(dao.GetAllAutostartEntries()).ToList();
                    // The Count check stops the loop early if the list runs out before
                    // deleteEntriesCount removals.
                    for(int i = 0; i < deleteEntriesCount && allEntries.Count > 0; i++)
                    {
                        // Removing the first entry is allowed, because the entries were sorted
                        // above to have the oldest entry first.
                        var removeEntry = allEntries[0];
                        allEntries.RemoveAt(0);
                        
                        Logger.Default().Info($"Auto-removing history entry {removeEntry.DeviceName} " +
                                              $"(last used {removeEntry.LastUsed})");
                        // A failed delete is logged, and the entry then still keeps its cache key
                        // in use.
                        if (!dao.DeleteEntry(removeEntry))
                        {
                            Logger.Default().Warn("Auto-removal of history entry failed.");
                            keptEntries.Add(removeEntry);
                            continue;
                        }

                        // If there is no longer a stored entry with the same
                        // cache key, then notify the listeners, that this cache key
                        // is no longer used by the application.
                        if (!allEntries.Concat(keptEntries)
                                .Where(x => x.CacheKey != null)
                                .Any(x => x.CacheKey.Equals(removeEntry.CacheKey)))
                        {
                            Logger.Default().Info("Cache key is not in use any more. Raising OnCacheKeyAbandoned event.");
                            // The event is raised only if the stored key converts to a connection
                            // cache key. A null conversion is silently skipped.
                            var cacheKey = Dao.CacheKey.ToConnectionCacheKey(removeEntry.CacheKey);
                            if(cacheKey != null)
                            {
                                // Handlers run on this thread while _accessLock is still held.
                                OnCacheKeyAbandoned?.Invoke(this, new OnCacheKeyAbandonedEventArgs(cacheKey.Value));
                            }
                        }
                    }
                }
            }
            // True is returned even if some trim deletions failed, because those were only logged.
            return true;
        }
        catch(Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(AddOrUpdateEntry)}] An exception occurred.", exc);
            return false;
        }
    }

    /// <summary>
    /// Deletes the entry. If it was an autostart entry and none remain afterwards, autostart is
    /// switched off in the background.
    /// </summary>
    public bool DeleteEntry(ConnectionEntry entry)
    {
        var deactivateAutostart = false;
        try
        {
            lock (_accessLock)
            {
                using var dao = GetEntryDao(false);
                var result = dao.DeleteEntry(entry);
                
                if (result && entry.IsAutostart)
                {
                    // Counted after the delete on the same DAO, so the deleted entry is no longer
                    // included.
                    deactivateAutostart = dao.GetAllAutostartEntries().Count == 0;
                }
                
                return result;
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(DeleteEntry)}] An exception occurred.",
                exc);
            return false;
        }
        finally
        {
            // Runs after the lock is released. The flag can only be true after a successful delete
            // of an autostart entry, so exceptions and failed deletes never trigger this.
            if (deactivateAutostart)
            {
                var errorHandler = SimpleIoc.Default.GetInstance<IErrorHandler>();
                // Not awaited. The task is handed to FireAndForgetSafeAsync with the
                // IErrorHandler, so this method returns without waiting for HandleAutostart.
                Task.Run(() => AutostartManager.HandleAutostart(false)).FireAndForgetSafeAsync(errorHandler);
            }
        }
    }

    /// <summary>
    /// Deletes by device settings. Unlike the other overload, it never checks or changes autostart.
    /// </summary>
    public bool DeleteEntry(DeviceSettings entry)
    {
        try
        {
            lock (_accessLock)
            {
                using var dao = GetEntryDao(false);
                return dao.DeleteEntry(entry);
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(DeleteEntry)}] An exception occurred.", exc);
            return false;
        }
    }

    public bool SetConnectionIdToConnectionEntryMapping(string connectionId, ConnectionEntry entry)
    {
        try
        {
            lock (_accessLock)
            {
                // Dictionary.Add throws on a duplicate or null connection ID. That exception is
                // caught below, so the existing mapping stays and false is returned.
                _connectionEntryLookupTable.Add(connectionId, entry.Id);
            }
            return true;
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(SetConnectionIdToConnectionEntryMapping)}] An exception occurred.", exc);
            return false;
        }
    }

    public bool IsConnectionIdRegistered(string connectionId)
    {
        try
        {
            lock (_accessLock)
            {
                // A null connection ID throws inside ContainsKey, which is caught and reported as
                // false.
                return _connectionEntryLookupTable
                    .ContainsKey(connectionId);
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(IsConnectionIdRegistered)}] An exception occurred.", exc);
            return false;
        }
    }

    public ConnectionEntry? GetConnectionEntryForConnectionId(string connectionId)
    {
        try
        {
            long id;
            lock (_accessLock)
            {
                // Only the ID lookup happens under the lock. The ID is copied out, and the entry
                // is read after the lock is released.
                if (!_connectionEntryLookupTable.TryGetValue(connectionId, out var lookupId))
                {
                    return null;
                }

                id = lookupId;
            }

            {
                // If the mapped ID has no stored entry, the DAO result is returned as is.
                using var dao = GetEntryDao(true);
                return dao.GetEntry(id);
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(GetConnectionEntryForConnectionId)}] An exception occurred.", exc);
            return null;
        }
    }

    public void RemoveConnectionIdToConnectionEntryMapping(string connectionId)
    {
        try
        {
            lock (_accessLock)
            {
                // An unknown ID is only logged as a warning. Removing twice has no further effect.
                if (!_connectionEntryLookupTable.Remove(connectionId))
                {
                    Logger.Default().Warn($"[{nameof(ConnectionEntriesModel)}.{nameof(RemoveConnectionIdToConnectionEntryMapping)}] Key not found.");
                }
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(RemoveConnectionIdToConnectionEntryMapping)}] An exception occurred.", exc);
        }
    }

    public void SetConnectionName(string connectionId, string name, bool isCustomName)
    {
        try
        {
            lock (_accessLock)
            {
                if (!_connectionEntryLookupTable.TryGetValue(connectionId, out var id))
                {
                    // This exception, and the one below, are caught by the catch in this method
                    // and only logged, so callers get no signal that the name was not stored.
                    throw new KeyNotFoundException($"Did not find the entry ID in the lookup table. Make sure to register the connection in the lookup table!");
                }
            
                using var dao = GetEntryDao(false);
            
                var entry = dao.GetEntry(id);
                if (entry == null)
                {
                    throw new KeyNotFoundException($"Did not find any connection entry with the given ID. Cannot update connection name.");
                }
            
                // Changes the settings object of the loaded entry, then the upsert below writes it
                // back.
                entry.DeviceSettings.DeviceName = name;
                entry.DeviceSettings.IsCustomDeviceName = isCustomName;
                // A false result means the entry could not be stored. This is logged as an error.
                if (!dao.UpdateOrInsertConnectionEntry(entry))
                {
                    Logger.Default().Error($"Failed to update the name of an existing connection entry.");
                }                
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(SetConnectionName)}] An exception occurred.", exc);
        }
    }

    /// <summary>
    /// Returns the stored device name and whether it was set by the user, for a connection ID
    /// registered in the lookup table.
    /// </summary>
    public (string, bool) ResolveConnectionName(string connectionId)
    {
        try
        {
            lock (_accessLock)
            {
                if (!_connectionEntryLookupTable.TryGetValue(connectionId, out var id))
                {
                    throw new KeyNotFoundException($"Did not find the entry ID in the lookup table. Make sure to register the connection in the lookup table!");
                }

                using var dao = GetEntryDao(true);

                var entry = dao.GetEntry(id);
                if (entry == null)
                {
                    throw new KeyNotFoundException($"Did not find any connection entry with the given ID. Cannot read connection name.");
                }

                return (entry.DeviceName!, entry.IsCustomDeviceName);
            }
        }
        catch (KeyNotFoundException)
        {
            // Lookup failures reach the caller. Any other exception is logged and falls through to
            // the empty result below.
            throw;
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(ResolveConnectionName)}] An exception occurred.", exc);
        }

        // Reached only after a logged non-KeyNotFound exception.
        return (string.Empty, false);
    }

    public ConnectionEntry? GetEntryById(long id)
    {
        try
        {
            lock (_accessLock)
            {
                using var dao = GetEntryDao(true);
                return dao.GetEntry(id);
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(GetEntryById)}] An exception occurred.", exc);
            return null;
        }
    }
    
    /// <summary>
    /// Looks the settings up by connection cache key. Returns null on error.
    /// </summary>
    public DeviceSettings? GetDeviceSettings(CacheKey connectionCacheKey)
    {
        try
        {
            lock (_accessLock)
            {
                using var dao = GetEntryDao(true);
                return dao.GetDeviceSettings(connectionCacheKey);
            }
        }
        catch (Exception exc)
        {
            Logger.Default().Error($"[{nameof(ConnectionEntriesModel)}.{nameof(GetDeviceSettings)}] An exception occurred.", exc);
            return null;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private ConnectionEntryDao GetEntryDao(bool isReadonlyAccess)
    {
        // A new DAO is created on each call. Callers own it and dispose it through using.
        return new ConnectionEntryDao(_dbFilePath, isReadonlyAccess);
    }
}
