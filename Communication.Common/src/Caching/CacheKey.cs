/*
 * Identifies a set of cached controller data in one of two ways: by controller type plus a numeric
 * ID, or by an import source ID string. GetIdString turns a key into a prefix, an underscore and a
 * nine-digit number. TryParseIdString reads that text back through the first constructor, while
 * imported keys return their import ID unchanged. Equality and hashing cover all four properties,
 * so keys work in dictionaries and sets.
 */
using Common;

using System;
using System.Globalization;

namespace Communication.Common.Caching;

public readonly struct CacheKey : IEquatable<CacheKey>
{
    private const string ID_PREFIX_LTC3200 = "LTC3200";

    private const string ID_PREFIX_SPS4000 = "SPS4000";

    private const string ID_PREFIX_SPS4000_PP65 = "SPS4000PP65";

    private const string ID_PREFIX_LTC5000 = "LTC5000";
    /// <summary>
    /// Only accepted when parsing, never emitted, so "NxG_000000042" reads back as an Ltc5000 key
    /// that prints as "LTC5000_000000042".
    /// </summary>
    private const string ID_PREFIX_LTC5000_DEPRECATED = "NxG";

    private const string ID_PREFIX_STUB = "Stub";

    private const long BOILER_NUMBER_IMPORTED_FILE = -1;
    public BoilerControllerType ControllerType { get; }

    public bool IsUsingBoilerIdInstead { get; }

    public long ManufacturerId { get; }

    public string? ImportId { get; }

    public bool IsImportedCache => this.ImportId != null;

    public CacheKey(BoilerControllerType controllerType, long manufacturerId, bool isActuallyBoilerId = false)
    {
        // Boiler-ID mode is accepted only for Ltc3400; any other type with the flag set throws
        // ArgumentException.
        if (isActuallyBoilerId && controllerType != BoilerControllerType.Ltc3400)
        {
            throw new ArgumentException(@"Only SPS4000 is allowed to use the boiler ID instead of the manufacturer ID!", nameof(isActuallyBoilerId));
        }

        ControllerType = controllerType;
        ManufacturerId = manufacturerId;
        IsUsingBoilerIdInstead = isActuallyBoilerId;
        ImportId = null;
    }

    public CacheKey(string importedSourceId)
    {
        // Imported keys get fixed type, flag and number values, so two of them differ only by
        // ImportId; a null ID throws ArgumentNullException.
        this.ControllerType = BoilerControllerType.Ltc3200;
        this.IsUsingBoilerIdInstead = false;
        this.ManufacturerId = BOILER_NUMBER_IMPORTED_FILE;
        this.ImportId = importedSourceId ?? throw new ArgumentNullException(nameof(importedSourceId), "This constructor requires a valid source ID!");
    }

    public string GetIdString()
    {
        // Imported keys return the source ID as is, with no prefix or number.
        if (IsImportedCache)
        {
            return this.ImportId!;
        }

        // Ltc3400 splits into two prefixes by the boiler-ID flag; an unlisted enum value throws
        // ArgumentOutOfRangeException.
        var idPrefix = ControllerType switch
        {
            BoilerControllerType.Ltc3200 => ID_PREFIX_LTC3200,
            BoilerControllerType.Ltc3400 when IsUsingBoilerIdInstead => ID_PREFIX_SPS4000_PP65,
            BoilerControllerType.Ltc3400 when !IsUsingBoilerIdInstead => ID_PREFIX_SPS4000,
            BoilerControllerType.Ltc5000 => ID_PREFIX_LTC5000,
            BoilerControllerType.Stub => ID_PREFIX_STUB,
            _ => throw new ArgumentOutOfRangeException(nameof(ControllerType))
        };

        // D9 pads to at least nine digits, so ManufacturerId 42 on Ltc3200 gives
        // "LTC3200_000000042".
        return $"{idPrefix}_{ManufacturerId:D9}";
    }

    public static bool TryParseIdString(in string idString, out CacheKey cacheKey)
    {
        if (string.IsNullOrWhiteSpace(idString))
        {
            cacheKey = default!;
            return false;
        }

        // Only the first two parts are read, so "Stub_5_x" parses like "Stub_5".
        var split = idString.Split('_');
        if (split.Length < 2)
        {
            cacheKey = default!;
            return false;
        }

        BoilerControllerType controllerType;
        var isInBoilerIdMode = false;
        switch (split[0])
        {
            case ID_PREFIX_LTC3200:
                controllerType = BoilerControllerType.Ltc3200;
                break;

            case ID_PREFIX_SPS4000:
                controllerType = BoilerControllerType.Ltc3400;
                break;

            case ID_PREFIX_SPS4000_PP65:
                controllerType = BoilerControllerType.Ltc3400;
                isInBoilerIdMode = true;
                break;

            case ID_PREFIX_LTC5000:
            case ID_PREFIX_LTC5000_DEPRECATED:
                controllerType = BoilerControllerType.Ltc5000;
                break;

            case ID_PREFIX_STUB:
                controllerType = BoilerControllerType.Stub;
                break;

            default:
                cacheKey = default!;
                return false;
        }

        // NumberStyles.Integer with invariant culture accepts a sign and surrounding whitespace; a
        // value outside the long range fails.
        if (!long.TryParse(split[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            cacheKey = default!;
            return false;
        }

        // The boiler-ID flag is only set by the SPS4000PP65 prefix, which maps to Ltc3400, so the
        // constructor check passes.
        cacheKey = new CacheKey(controllerType, number, isInBoilerIdMode);
        return true;
    }

    public bool Equals(CacheKey other)
    {
        return ControllerType == other.ControllerType && IsUsingBoilerIdInstead == other.IsUsingBoilerIdInstead && ManufacturerId == other.ManufacturerId && ImportId == other.ImportId;
    }

    public override bool Equals(object? obj)
    {
        return obj is CacheKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ControllerType, ManufacturerId, IsUsingBoilerIdInstead, ImportId);
    }

    public static bool operator ==(CacheKey left, CacheKey right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(CacheKey left, CacheKey right)
    {
        return !(left == right);
    }
}
