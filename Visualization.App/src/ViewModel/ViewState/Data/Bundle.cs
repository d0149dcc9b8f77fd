/*
 * Stores view-state values in a concurrent dictionary keyed by string, with a typed Get, TryGet
 * and Put method for each supported type. Each Put overwrites the key's entry with a boxed value
 * and, in DEBUG builds only, logs the key and value. Each Get or TryGet returns the entry only
 * when its runtime type matches the requested type, and otherwise returns the default. All types
 * share one key space, so a later Put of any type replaces an earlier one. Clone builds a new
 * instance with its own BundleId over a copy of the entries, while the values themselves stay
 * shared references.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using Logging;

#nullable enable
namespace Visualization.App.ViewModel.ViewState.Data;

/// <summary>
/// Both IReadOnlyBundle reads and IBundle writes go through the single dictionary below; apart from
/// BundleId there is no other state.
/// </summary>
internal class Bundle : IBundle, ICloneable
{
    /// <summary>
    /// Values are held as object?, so value types are boxed on Put and read back only through a
    /// type pattern of the same type. A stored null still makes ContainsKey true, while every Get
    /// returns its default for that key.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _bundleData;

    /// <summary>
    /// Creates a new empty <see cref="Bundle" />-instance.
    /// </summary>
    public Bundle()
    {
        // Starts empty, so every Get returns its default until a Put runs.
        _bundleData = new ConcurrentDictionary<string, object?>();
    }

    /// <summary>
    /// A null dictionary yields an empty bundle. Otherwise the entries are copied into a new
    /// ConcurrentDictionary, so later adds or removes on either instance do not reach the other's
    /// keys.
    /// </summary>
    private Bundle(Dictionary<string, object?>? bundleData)
    {
        _bundleData = bundleData is null
            ? new ConcurrentDictionary<string, object?>()
            : new ConcurrentDictionary<string, object?>(bundleData);
    }

    /// <inheritdoc />
    public Guid BundleId { get; } = Guid.NewGuid();

    /// <inheritdoc />
    public IReadOnlyList<string> GetKeys()
    {
        // ToList copies the keys, so the returned list does not change when entries are added or
        // removed later.
        return _bundleData.Keys.ToList();
    }

    /// <inheritdoc />
    public bool ContainsKey(string key)
    {
        // Also true for a key whose stored value is null, although every Get for that key returns
        // the default.
        return _bundleData.ContainsKey(key);
    }

    /// <summary>
    /// Removes a value from this <see cref="Bundle" />.
    /// </summary>
    /// <param name="key">The key of the value to remove.</param>
    /// <returns>True if the value existed and was removed.</returns>
    public bool RemoveKey(string key)
    {
        // TryRemove discards the removed value and returns false when the key is absent, so a
        // second removal of the same key returns false.
        return _bundleData.TryRemove(key, out _);
    }

    /// <inheritdoc />
    public void Clear()
    {
        _bundleData.Clear();
    }

    /// <inheritdoc />
    public byte GetByte(string key, byte defaultValue = 0)
    {
        // The type must match: after PutInt("x", 5), GetByte("x") finds a boxed int, the byte
        // pattern fails, and 0 or the caller's defaultValue comes back instead of 5. A missing key
        // gives the same result.
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is byte typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetByte(string key, out byte value)
    {
        // Unlike GetByte, this tells a stored 0 apart from a missing or differently typed entry
        // through the return value.
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is byte typedValue)
        {
            value = typedValue;
            return true;
        }

        // The out parameter must be assigned on every path, so a failed lookup reports 0 together
        // with false.
        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutByte(string key, byte value)
    {
        // The indexer adds or overwrites, so the last Put to a key wins whatever type the earlier
        // entry had. A null key makes ConcurrentDictionary throw ArgumentNullException.
        _bundleData[key] = value;
        // Because of the Conditional attribute on LogPutValue, this call, including evaluation of
        // its arguments, is removed from builds without DEBUG.
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public byte[]? GetByteArray(string key, byte[]? defaultValue = null)
    {
        // Returns the stored array itself, not a copy, so changing its elements changes what later
        // reads of this key see.
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is byte[] typedValue)
        {
            return typedValue;
        }

        return defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetByteArray(string key, out byte[]? value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is byte[] typedValue)
        {
            value = typedValue;
            return true;
        }

        value = null;
        return false;
    }

    /// <inheritdoc />
    public void PutByteArray(string key, byte[] value)
    {
        // The array reference is stored as given, so later element changes made by the caller show
        // through GetByteArray.
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public char GetChar(string key, char defaultValue = '\0')
    {
        // A one-character string stored by PutString does not match char, because the types
        // differ, so defaultValue is returned.
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is char typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetChar(string key, out char value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is char typedValue)
        {
            value = typedValue;
            return true;
        }

        value = '\0';
        return false;
    }

    /// <inheritdoc />
    public void PutChar(string key, char value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public string? GetString(string key, string? defaultValue = null)
    {
        // A key written by PutString(key, null) holds null, and null matches no type pattern, so
        // this returns defaultValue, which differs from null when the caller passes a non-null
        // default.
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is string typedValue)
        {
            return typedValue;
        }

        return defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetString(string key, out string? value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is string typedValue)
        {
            value = typedValue;
            return true;
        }

        // Also reached for a stored null string, so false here does not mean the key is absent;
        // ContainsKey can still be true.
        value = null;
        return false;
    }

    /// <inheritdoc />
    public void PutString(string key, string? value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public float GetFloat(string key, float defaultValue = 0)
    {
        // No numeric widening or narrowing takes place: after PutDouble(key, 1.5), GetFloat
        // returns defaultValue, and a value from PutFloat is likewise not returned by GetDouble.
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is float typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetFloat(string key, out float value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is float typedValue)
        {
            value = typedValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutFloat(string key, float value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public double GetDouble(string key, double defaultValue = 0)
    {
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is double typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetDouble(string key, out double value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is double typedValue)
        {
            value = typedValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutDouble(string key, double value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public short GetShort(string key, short defaultValue = 0)
    {
        // Signed and unsigned widths are separate types, so a value stored by PutUnsignedShort or
        // PutInt is not returned here.
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is short typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetShort(string key, out short value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is short typedValue)
        {
            value = typedValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutShort(string key, short value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public int GetInt(string key, int defaultValue = 0)
    {
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is int typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetInt(string key, out int value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is int typedValue)
        {
            value = typedValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutInt(string key, int value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public long GetLong(string key, long defaultValue = 0)
    {
        // PutInt(key, 7) followed by GetLong(key) returns defaultValue, because a boxed int does
        // not match long.
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is long typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetLong(string key, out long value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is long typedValue)
        {
            value = typedValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutLong(string key, long value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public ushort GetUnsignedShort(string key, ushort defaultValue = 0)
    {
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is ushort typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetUnsignedShort(string key, out ushort value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is ushort typedValue)
        {
            value = typedValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutUnsignedShort(string key, ushort value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public uint GetUnsignedInt(string key, uint defaultValue = 0)
    {
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is uint typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetUnsignedInt(string key, out uint value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is uint typedValue)
        {
            value = typedValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutUnsignedInt(string key, uint value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public ulong GetUnsignedLong(string key, ulong defaultValue = 0)
    {
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is ulong typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetUnsignedLong(string key, out ulong value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is ulong typedValue)
        {
            value = typedValue;
            return true;
        }

        value = 0;
        return false;
    }

    /// <inheritdoc />
    public void PutUnsignedLong(string key, ulong value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public bool GetBool(string key, bool defaultValue = false)
    {
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is bool typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetBool(string key, out bool value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is bool typedValue)
        {
            value = typedValue;
            return true;
        }

        value = false;
        return false;
    }

    /// <inheritdoc />
    public void PutBool(string key, bool value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public ISerializable? GetSerializable(string key, ISerializable? defaultValue = null)
    {
        // Matches any stored object whose runtime type implements ISerializable, whichever Put
        // method stored it, because the check is an interface pattern rather than a stored type
        // tag.
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is ISerializable typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetSerializable(string key, out ISerializable? value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is ISerializable typedValue)
        {
            value = typedValue;
            return true;
        }

        value = null;
        return false;
    }

    /// <inheritdoc />
    public void PutSerializable(string key, ISerializable? value)
    {
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <inheritdoc />
    public IReadOnlyBundle? GetBundle(string key, IReadOnlyBundle? defaultValue = null)
    {
        // This is also an interface pattern, so any stored IReadOnlyBundle matches, including a
        // Bundle.
        return _bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is IReadOnlyBundle typedValue
            ? typedValue
            : defaultValue;
    }

    /// <inheritdoc />
    public bool TryGetBundle(string key, out IReadOnlyBundle? value)
    {
        if (_bundleData.TryGetValue(key, out object? retrievedValue) && retrievedValue is IReadOnlyBundle typedValue)
        {
            value = typedValue;
            return true;
        }

        value = null;
        return false;
    }

    /// <inheritdoc />
    public void PutBundle(string key, IReadOnlyBundle? value)
    {
        // Stores the nested bundle by reference, so later Puts into that nested Bundle stay
        // visible through this entry, and Clone does not copy it.
        _bundleData[key] = value;
        LogPutValue(key, value);
    }

    /// <summary>
    /// This method, together with the string building inside it, exists only in DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void LogPutValue(string key, object? value)
    {
        // Concatenation renders null as empty text and other values through ToString, so a byte
        // array appears as its type name rather than its contents.
        Logger.Default().Debug("Save view state: Key=" + key + ", Value=" + value);
    }

    /// <inheritdoc />
    public object Clone()
    {
        // The current count only sets the capacity. ConcurrentDictionary enumeration may or may
        // not include writes made by other threads while the loop runs.
        var cloneData = new Dictionary<string, object?>(_bundleData.Count);
        // Only key-to-reference pairs are copied, so arrays, nested bundles and serializable
        // objects are shared between the original and the clone.
        foreach ((string key, object? value) in _bundleData)
        {
            cloneData.Add(key, value);
        }

        // The new instance gets a fresh Guid from the BundleId initializer, so the clone has its
        // own id, separate from its source.
        var newBundle = new Bundle(cloneData);
        return newBundle;
    }
}
