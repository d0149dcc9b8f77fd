/*
 * Describes one saved connection as a LiteDB document: its id, last use time, favorite and
 * autostart flags, optional credentials, permission, connection settings and device settings.
 * DeviceSettings is stored as a reference into a separate DeviceSettings collection rather than
 * embedded. The BsonIgnore properties are not stored; they read through to DeviceSettings for the
 * device name, controller type and cache key.
 */
using System;
using Common;
using Communication.Common.Api.Requests;
using LiteDB;

namespace Visualization.App.Model.Connections.Dao;

internal class ConnectionEntry
{
    public ConnectionEntry()
    {
        ConnectionSettings = new ConnectionSettings();
        DeviceSettings = new DeviceSettings();
    }

    /// <summary>
    /// A null connectionSettings throws, while a null deviceSettings is replaced by a new empty
    /// instance, so DeviceSettings is not null after construction.
    /// </summary>
    public ConnectionEntry(ConnectionSettings connectionSettings, DeviceSettings deviceSettings, Credentials? credentials)
    {
        ConnectionSettings = connectionSettings ?? throw new ArgumentNullException(nameof(connectionSettings));
        DeviceSettings = deviceSettings ?? new DeviceSettings();
        Credentials = credentials;
    }

    [BsonId]
    public long Id { get; set; }

    [BsonField("LastUsed")]
    public DateTime LastUsed { get; set; }

    [BsonField("IsFavorite")]
    public bool IsFavorite { get; set; }

    [BsonField("IsAutostart")]
    public bool IsAutostart { get; set; }

    [BsonField("Credentials")]
    public Credentials? Credentials { get; set; }

    [BsonField("Permission")]
    public Permission Permission { get; set; }

    [BsonField("ConnectionSettings")]
    public ConnectionSettings ConnectionSettings { get; set; }

    /// <summary>
    /// With BsonRef, LiteDB stores only the referenced document's id here. The settings are saved
    /// and loaded through the DeviceSettings collection.
    /// </summary>
    [BsonField("DeviceSettings")]
    [BsonRef("DeviceSettings")]
    public DeviceSettings DeviceSettings { get; set; }

    [BsonIgnore]
    public BoilerControllerType BoilerControllerType => DeviceSettings.BoilerControllerType;

    [BsonIgnore]
    public string? DeviceName => DeviceSettings.DeviceName;

    [BsonIgnore] 
    public bool IsCustomDeviceName => DeviceSettings.IsCustomDeviceName;
    
    /// <summary>
    /// This key decides whether history trimming in ConnectionEntriesModel reports a cache key as
    /// abandoned.
    /// </summary>
    [BsonIgnore]
    public CacheKey CacheKey => DeviceSettings.CacheKey;

    public override string? ToString()
    {
        // Returns null if ConnectionSettings is null.
        return ConnectionSettings?.ToString();
    }
}
