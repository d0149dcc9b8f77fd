using Common.Util;
using Communication.Common.Caching;
using Logging;

namespace Communication.Common.Values;

/// <summary>
///     This is a container for <see cref="IValue" />s that belong to an <see cref="IValueDescriptor" />.
///     It is used to cache current values of interest.
/// </summary>
public class ValueAndDescriptor : ICloneable
{
    /// <summary>
    /// Shared by every instance without referenced ids; it stays empty because no key is ever added
    /// to it, so writes to it never happen.
    /// </summary>
    private static readonly Dictionary<string, IValue?> EMPTY_REFERENCED_VALUES_MAP = new(0);
    private static readonly IReadOnlyList<IValue> EMPTY_VALUE_LIST = new List<IValue>(0);
    private readonly bool _hasReferencedMinMax;
    private readonly bool _hasReferencedValues;
    private readonly Dictionary<string, IValue?> _referencedValuesMap;
    private readonly object _referencedValuesMapLock = new();

    /// <summary>
    ///     Construct a <see cref="ValueAndDescriptor" />.
    /// </summary>
    /// <param name="valueDescriptor">The <see cref="IValueDescriptor" /> to be referenced.</param>
    /// <param name="value">The <see cref="IValue" /> to be referenced in context of the <see cref="IValueDescriptor" />.</param>
    /// <param name="cacheKey">
    ///     The key of the <see cref="ICacheEntry" /> this alue and descriptor is a part of.
    /// </param>
    /// <exception cref="ArgumentNullException">Thrown in case on or more parameter is <c>null</c>.</exception>
    public ValueAndDescriptor(IValueDescriptor valueDescriptor, CacheKey cacheKey, IValue? value = null)
    {
        // The descriptor is checked before anything reads its referenced ids below.
        ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));
        CacheKey = cacheKey;
        // A default key is rejected even though it has already been assigned; the exception aborts
        // construction either way.
        if (cacheKey == default) throw new ArgumentException("Provide a valid cache key!", nameof(cacheKey));

        Value = value;

        var refIds = valueDescriptor.ReferencedValueIds;
        _hasReferencedValues = refIds.Count > 0;

        // Min and max ids are kept apart from the plain referenced ids so limit lookups can
        // short-circuit when none exist.
        var refMinMaxIds = GetReferencedMinAndMaxIds(valueDescriptor).ToList();
        _hasReferencedMinMax = refMinMaxIds.Count > 0;

        if (_hasReferencedValues || _hasReferencedMinMax)
        {
            // If an id appears both as a referenced value and as a limit, the indexer assignment
            // collapses it into one map slot.
            var referencedValueIds = refIds.Concat(refMinMaxIds).ToList();
            _referencedValuesMap = new Dictionary<string, IValue?>(referencedValueIds.Count);
            // Every expected id gets a null slot up front; a missing key later means "not
            // configured", a null value means "not received yet".
            foreach (var id in referencedValueIds) _referencedValuesMap[id] = default;
        }
        else
        {
            // The shared empty map means UpdateValue finds no keys and leaves it untouched.
            _referencedValuesMap = EMPTY_REFERENCED_VALUES_MAP;
        }
    }

    /// <summary>
    ///     Gets the <see cref="IValueDescriptor" />.
    /// </summary>
    public IValueDescriptor ValueDescriptor { get; }

    /// <summary>
    ///     Gets the cached <see cref="IValue" />.
    /// </summary>
    public IValue? Value { get; private set; }

    /// <summary>
    ///     Gets the associated <see cref="ICacheEntry" />'s key.
    /// </summary>
    public CacheKey CacheKey { get; }

    /// <summary>
    ///     Gets whether the value has a static or referenced min or max value.
    /// </summary>
    public bool HasLimits => HasStaticLimits || HasReferencedLimits;

    /// <summary>
    ///     Gets whether the value has a static min or max value.
    /// </summary>
    public bool HasStaticLimits => ValueDescriptor.HasStaticMinValue || ValueDescriptor.HasStaticMaxValue;

    /// <summary>
    ///     Gets whether the value has a referenced min or max value.
    /// </summary>
    public bool HasReferencedLimits => ValueDescriptor.HasReferencedMinValue || ValueDescriptor.HasReferencedMaxValue;

    /// <summary>
    ///     Gets whether the descriptor references any <see cref="IValue" />s.
    /// </summary>
    public bool HasReferencedValues => _hasReferencedValues;

    /// <summary>
    ///     Attempt to get the values of the value referenced by the descriptors min and max values.
    /// </summary>
    /// <param name="minValue">The min value if one exists.</param>
    /// <param name="maxValue">The max value if one exists.</param>
    /// <returns>True if any values where found, false otherwise.</returns>
    public bool TryGetReferencedLimits(out IValue? minValue, out IValue? maxValue)
    {
        // Without referenced limits both outputs are null and the result is false, even when
        // static limits exist.
        if (!_hasReferencedMinMax)
        {
            minValue = default;
            maxValue = default;
            return false;
        }

        // The ids are read again from the descriptor, so they must match the ones used to build
        // the map at construction.
        ValueDescriptor.GetReferencedMinMaxValueIds(out var minId, out var maxId);
        lock (_referencedValuesMapLock)
        {
            // Min value id is present in the descriptor
            if (minId != null)
            {
                // Min value id is also present in the referenced values map
                if (_referencedValuesMap.TryGetValue(minId, out var minValueNullable))
                {
                    // Check whether the value is set (not null)
                    minValue = minValueNullable;
                    // A min that is configured but not yet received fails the whole call, so a
                    // caller never sees only half of the limits.
                    if (minValue == null)
                    {
                        maxValue = default;
                        return false;
                    }
                }
                // Value id not found in referenced values map
                else
                {
                    minValue = default;
                    maxValue = default;
                    return false;
                }
            }
            // No referenced min value
            else
            {
                minValue = default;
            }

            // Max value id is present in the descriptor
            if (maxId != null)
            {
                // Max value id is also present in the referenced values map
                if (_referencedValuesMap.TryGetValue(maxId, out var maxValueNullable))
                {
                    // Check whether the value is set (not null)
                    maxValue = maxValueNullable;
                    // Here minValue keeps whatever was found; callers must check the return value
                    // before using either output.
                    if (maxValue == null) return false;
                }
                // Value id not found in referenced values map
                else
                {
                    minValue = default;
                    maxValue = default;
                    return false;
                }
            }
            // No referenced max value
            else
            {
                maxValue = default;
            }

            // True means every configured limit is present; the one that is not configured stays
            // null.
            return true;
        }
    }

    /// <summary>
    ///     Attempt to get the referenced values of the <see cref="IValueDescriptor" />.
    ///     If <see cref="doRequireAllValues" /> is set to true, false is returned if one
    ///     of the referenced values is cached, but null (i.e. not received yet).
    ///     If <see cref="doRequireAllValues" /> is set to false and one of the referenced
    ///     values is null, the returned list will contain a null element for this value.
    /// </summary>
    /// <param name="referencedValues">Gets the <see cref="IValue" />s that are linked to this value descriptor.</param>
    /// <param name="doRequireAllValues">Whether to fail the method if not all referenced valued are set.</param>
    /// <returns>True if values were found, false otherwise.</returns>
    public bool TryGetReferencedValues(out IReadOnlyList<IValue> referencedValues, bool doRequireAllValues = false)
    {
        // With no referenced values the call succeeds with an empty list rather than failing.
        if (!_hasReferencedValues)
        {
            referencedValues = EMPTY_VALUE_LIST;
            return true;
        }

        var ids = ValueDescriptor.ReferencedValueIds;
        var values = new List<IValue>(ids.Count);
        lock (_referencedValuesMapLock)
        {
            foreach (var id in ids)
                if (_referencedValuesMap.TryGetValue(id, out var value))
                {
                    // When not all values are required, a null is still added, so the list can
                    // contain nulls despite its element type.
                    if (value == null && doRequireAllValues)
                    {
                        referencedValues = EMPTY_VALUE_LIST;
                        return false;
                    }

                    values.Add(value);
                }
                else
                {
                    // A configured id is always seeded in the constructor, so reaching this branch
                    // means the descriptor's ids changed afterwards.
                    Logger.Default().Fatal("Referenced value not configured in referenced values map!");
                }
        }

        referencedValues = values;
        return true;
    }

    /// <summary>
    ///     Tries to get a referenced value
    /// </summary>
    /// <param name="valueId">The id of the referenced value.</param>
    /// <param name="referencedValue">The referenced value.</param>
    /// <returns>True if the referenced value was requested and set, false otherwise.</returns>
    public bool TryGetReferencedValue(string valueId, out IValue? referencedValue)
    {
        // When only min/max ids exist, _hasReferencedValues is false and limit ids are not
        // readable through this method.
        if (string.IsNullOrWhiteSpace(valueId) || !_hasReferencedValues)
        {
            referencedValue = default;
            return false;
        }

        lock (_referencedValuesMapLock)
        {
            if (_referencedValuesMap.TryGetValue(valueId, out var value))
            {
                if (value == null)
                {
                    referencedValue = default;
                    return false;
                }

                referencedValue = value;
                return true;
            }
        }

        // Reached only when the id is missing from the map; a configured id whose value is null
        // returns false above without logging.
        Logger.Default().Fatal("Referenced value not configured in referenced values map!");
        referencedValue = default;
        return false;
    }

    /// <summary>
    ///     Resets the value and referenced values (e.g. when the connection gets lost).
    /// </summary>
    public void ResetValues()
    {
        lock (_referencedValuesMapLock)
        {
            Value = default;
        }

        if (!_hasReferencedValues && !_hasReferencedMinMax) return;

        lock (_referencedValuesMapLock)
        {
            // Keys are copied first because writing through the indexer while enumerating Keys
            // would invalidate the enumerator.
            foreach (var responseValueId in _referencedValuesMap.Keys.ToList()) _referencedValuesMap[responseValueId] = default;
        }
    }

    /// <summary>
    ///     Updates the cached value, if it is a new (value.Id equals ValueDescriptor.Id) or a referenced value.
    /// </summary>
    /// <param name="value">Value to be updated.</param>
    /// <returns>True if the value was updated.</returns>
    public bool UpdateValue(in IValue? value)
    {
        // A reading with an equal timestamp replaces the cached one, so a repeated sample still
        // counts as an update.
        if (value == null) return false;

        // Check if value is new to descriptor
        if (ValueDescriptor.Id.Equals(value.Id, StringComparison.Ordinal))
        {
            lock (_referencedValuesMapLock)
            {
                // Check whether no value is cached (null) or timestamp is newer
                if (Value == null || Value.Timestamp <= value.Timestamp)
                {
                    Value = value;
                    return true;
                }
            }

            return false;
        }

        // Check whether theres any references value and value is a referenced value
        if (!_hasReferencedValues && !_hasReferencedMinMax) return false;

        // Update referenced value
        lock (_referencedValuesMapLock)
        {
            // Ids that were never configured are ignored; unknown readings never grow the map.
            if (_referencedValuesMap.TryGetValue(value.Id, out var refValue))
            {
                if (refValue == null || refValue.Timestamp <= value.Timestamp)
                {
                    _referencedValuesMap[value.Id] = value;

                    return true;
                }

                return false;
            }
        }

        return false;
    }

    /// <summary>
    ///     Uppdates all values in the list that are either the <c>Value</c> or a <c>_referencedValue</c>.
    /// </summary>
    /// <param name="values">List of values to update <c>Value</c> and <c>_referencedValues</c>.</param>
    /// <returns>Whether an update occurred.</returns>
    public bool UpdateValue(in IReadOnlyList<IValue?>? values)
    {
        // Entries are applied in list order, so an older reading later in the list is dropped by
        // the timestamp check.
        if (values == null) return false;

        var hasUpdate = false;

        // If referenced values, uppdate all corresponding values
        if (_hasReferencedValues || _hasReferencedMinMax)
        {
            // A single lock covers the whole batch, so readers never see a partly applied list of
            // referenced values.
            lock (_referencedValuesMapLock)
            {
                var id = ValueDescriptor.Id;
                foreach (var value in values)
                {
                    if (value == null) continue;

                    var valueId = value.Id;
                    if (id.Equals(valueId, StringComparison.Ordinal))
                    {
                        if (Value == null || Value.Timestamp <= value.Timestamp)
                        {
                            Value = value;
                            hasUpdate = true;
                        }
                    }
                    else if (_referencedValuesMap.TryGetValue(valueId, out var refValue))
                    {
                        if (refValue == null || refValue.Timestamp <= value.Timestamp)
                        {
                            _referencedValuesMap[valueId] = value;
                            hasUpdate = true;
                        }
                    }
                }
            }
        }
        // No referenced values - match/update only own value
        else
        {
            var id = ValueDescriptor.Id;
            lock (_referencedValuesMapLock)
            {
                foreach (var value in values)
                    if (value != null && id.Equals(value.Id, StringComparison.Ordinal))
                    {
                        if (Value == null || Value.Timestamp <= value.Timestamp)
                        {
                            Value = value;
                            hasUpdate = true;
                        }
                    }
            }
        }

        return hasUpdate;
    }

    /// <summary>
    ///     Gets referenced minimum and maximum values of the specified <paramref name="descriptor" />.
    /// </summary>
    /// <param name="descriptor">The descriptor whos refrenced values shall be checked.</param>
    /// <returns>All referenced ids.</returns>
    private static IEnumerable<string> GetReferencedMinAndMaxIds(IValueDescriptor descriptor)
    {
        // The sequence holds at most two ids, min first; for example, only max "B" yields just
        // "B".
        descriptor.GetReferencedMinMaxValueIds(out var minValueId, out var maxValueId);
        if (minValueId == null && maxValueId == null)
            return Enumerable.Empty<string>();
        if (minValueId != null && maxValueId != null)
            return new[] { minValueId, maxValueId };
        if (minValueId == null)
            return maxValueId.Yield();
        return minValueId.Yield();
    }

    /// <summary>
    ///     Gets a copy of this instance.
    /// </summary>
    /// <returns>A copy of this instance.</returns>
    public object Clone()
    {
        // The constructor rebuilds the map from the same descriptor, so every key copied below
        // already exists in the copy.
        var copy = new ValueAndDescriptor(ValueDescriptor, CacheKey, Value);
        lock (_referencedValuesMapLock)
        {
            foreach (var (key, value) in _referencedValuesMap) copy._referencedValuesMap[key] = value;
        }

        return copy;
    }
}
