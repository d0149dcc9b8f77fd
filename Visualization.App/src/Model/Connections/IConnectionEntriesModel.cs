using System;
using System.Collections.Generic;
using Communication.Common.Caching;
using Visualization.App.Model.Connections.Dao;
using CacheKey = Communication.Common.Caching.CacheKey;

namespace Visualization.App.Model.Connections;

interface IConnectionEntriesModel {
    /// <summary>
    /// Upper bound of 30 for kept history entries.
    /// </summary>
    public const int MAX_HISTORY_ENTRIES = 30;
    event EventHandler<OnCacheKeyAbandonedEventArgs> OnCacheKeyAbandoned;

    /// <summary>
    /// The default limit of int.MaxValue means no limit.
    /// </summary>
    IReadOnlyList<ConnectionEntry> GetHistoryEntries(int limit = int.MaxValue);

    IReadOnlyList<ConnectionEntry> GetFavoriteEntries();

    IReadOnlyList<ConnectionEntry> GetAutostartEntries();

    IReadOnlyList<CacheKey> GetAllUsedCacheKeys();

    /// <returns> <c>true</c> if new entry was added.</returns>
    bool AddOrUpdateEntry(ConnectionEntry entry);

    /// <returns> <c>true</c> if entry was found in database and removed successfully.</returns>
    bool DeleteEntry(ConnectionEntry entry);

    /// <param name="entry"></param>
    /// <returns> <c>true</c> if custom settings were found in database and removed successfully.</returns>
    bool DeleteEntry(DeviceSettings entry);

    /// <summary>
    /// Maps a live connection id to its stored entry; RemoveConnectionIdToConnectionEntryMapping
    /// should undo it when the connection ends.
    /// </summary>
    bool SetConnectionIdToConnectionEntryMapping(string connectionId, ConnectionEntry entry);

    bool IsConnectionIdRegistered(string connectionId);

    ConnectionEntry GetConnectionEntryForConnectionId(string connectionId);

    void RemoveConnectionIdToConnectionEntryMapping(string connectionId);

    void SetConnectionName(string connectionId, string name, bool isCustomName);

    (string name, bool isCustomName) ResolveConnectionName(string connectionId);

    ConnectionEntry GetEntryById(long id);

    DeviceSettings GetDeviceSettings(CacheKey connectionCacheKey);
}
