/*
 * Declares typed reads from a view-state bundle that carries a Guid BundleId. Each value kind has
 * two forms. The Get form takes a default value. The TryGet form returns a bool and hands the
 * value out through an out parameter. GetKeys and ContainsKey look at the keys without reading
 * values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

#nullable enable
namespace Visualization.App.ViewModel.ViewState.Data;

/// <summary>
/// Read access to a view-state bundle: typed values stored under string keys (see <see cref="Bundle" />).
/// </summary>
public interface IReadOnlyBundle
{
    Guid BundleId { get; }

    IReadOnlyList<string> GetKeys();

    bool ContainsKey(string key);
    /// <summary>
    /// A default that is left out is the type's zero (0, '\0', false) or null for the reference
    /// kinds, so the TryGet form or ContainsKey is what separates a stored zero from a missing key.
    /// </summary>
    byte GetByte(string key, byte defaultValue = 0);
    bool TryGetByte(string key, out byte value);
    byte[]? GetByteArray(string key, byte[]? defaultValue = null);
    bool TryGetByteArray(string key, out byte[]? value);
    char GetChar(string key, char defaultValue = '\0');
    bool TryGetChar(string key, out char value);
    string? GetString(string key, string? defaultValue = null);
    bool TryGetString(string key, out string? value);
    float GetFloat(string key, float defaultValue = 0);
    bool TryGetFloat(string key, out float value);
    double GetDouble(string key, double defaultValue = 0);
    bool TryGetDouble(string key, out double value);
    short GetShort(string key, short defaultValue = 0);
    bool TryGetShort(string key, out short value);
    int GetInt(string key, int defaultValue = 0);
    bool TryGetInt(string key, out int value);
    long GetLong(string key, long defaultValue = 0);
    bool TryGetLong(string key, out long value);
    ushort GetUnsignedShort(string key, ushort defaultValue = 0);
    bool TryGetUnsignedShort(string key, out ushort value);
    uint GetUnsignedInt(string key, uint defaultValue = 0);
    bool TryGetUnsignedInt(string key, out uint value);
    ulong GetUnsignedLong(string key, ulong defaultValue = 0);
    bool TryGetUnsignedLong(string key, out ulong value);
    bool GetBool(string key, bool defaultValue = false);
    bool TryGetBool(string key, out bool value);
    ISerializable? GetSerializable(string key, ISerializable? defaultValue = null);
    bool TryGetSerializable(string key, out ISerializable? value);
    /// <summary>
    /// Nested bundles are typed as IReadOnlyBundle, so no Put can be reached through the result
    /// without a cast.
    /// </summary>
    IReadOnlyBundle? GetBundle(string key, IReadOnlyBundle? defaultValue = null);
    bool TryGetBundle(string key, out IReadOnlyBundle? value);
}
