using System;
using System.Text.Json.Serialization;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Data.Configuration;

/// <summary>
///     Represents a module address configuration containing module number, address number, and configuration type.
/// </summary>
[Serializable]
public class ModuleAddressConfiguration : IEquatable<ModuleAddressConfiguration>
{
    // Legacy encoding values for backward compatibility
    private const int LEGACY_RAW_PUCO_HKP0 = -1;
    private const int LEGACY_RAW_PUCO_PUMP_1 = 0;
    private const int LEGACY_RAW_FUCO_SENSOR_1_MODULE = 8;
    private const int LEGACY_RAW_FUCO_SENSOR_2_MODULE = 9;
    private const int LEGACY_RAW_FUCO_SENSOR_3_MODULE = 10;
    /// <summary>
    /// Legacy layout puts the module in bits 4-7 and the address in bits 0-3. For example, module 2
    /// and address 5 give 0x25 = 37.
    /// </summary>
    private const int NIBBLE_SELECTOR = 0x0F;
    private const int MODULE_NIBBLE_SHIFT_LEGACY = 4;
    private const int ADDRESS_NIBBLE_SHIFT_LEGACY = 0;

    /// <summary>
    /// No range checks here. Values outside 0..15, other than the -1 pump module, do not survive
    /// the legacy encoding.
    /// </summary>
    [JsonConstructor]
    public ModuleAddressConfiguration(int module, int address, ModuleConfigurationType configType)
    {
        Module = module;
        Address = address;
        ConfigType = configType;
    }

    /// <summary>
    ///     Creates a special case configuration for PUCO HKP0 (raw value -1, module -1, address 0).
    /// </summary>
    internal static ModuleAddressConfiguration CreatePumpHkp0()
    {
        return new ModuleAddressConfiguration(LEGACY_RAW_PUCO_HKP0, 0, ModuleConfigurationType.PumpModule);
    }

    /// <summary>
    ///     Creates a configuration from a legacy integer encoding (internal for deserialization only).
    /// </summary>
    internal static ModuleAddressConfiguration FromIntegerLegacy(int rawValue, ModuleConfigurationType type)
    {
        // This must come before decoding. -1 has every bit set and would otherwise read as module
        // 15, address 15. Only the pump type gets this case, so -1 for other types still decodes
        // to 15/15.
        if (type == ModuleConfigurationType.PumpModule && rawValue == LEGACY_RAW_PUCO_HKP0)
        {
            return new ModuleAddressConfiguration(LEGACY_RAW_PUCO_HKP0, 0, type);
        }

        // Only bits 0-7 are read, and higher bits of rawValue are dropped.
        int moduleNum = (rawValue >> MODULE_NIBBLE_SHIFT_LEGACY) & NIBBLE_SELECTOR;
        int address = (rawValue >> ADDRESS_NIBBLE_SHIFT_LEGACY) & NIBBLE_SELECTOR;

        return new ModuleAddressConfiguration(moduleNum, address, type);
    }

    /// <summary>
    ///     Converts configuration to legacy integer encoding (internal for serialization only).
    /// </summary>
    internal int GetRawLegacyValue()
    {
        if (IsSpecialCasePumpHkp0())
        {
            return LEGACY_RAW_PUCO_HKP0;
        }

        // Inverse of FromIntegerLegacy for module and address in 0..15, e.g. 2 and 5 give 37. An
        // address of 16 or more carries into the module nibble.
        return (Module << MODULE_NIBBLE_SHIFT_LEGACY) + Address;
    }

    /// <summary>
    ///     Checks if this configuration represents the special case PUCO HKP0 (module -1, address 0).
    /// </summary>
    public bool IsSpecialCasePumpHkp0()
    {
        // Matches on the module alone; the address is not checked.
        return ConfigType == ModuleConfigurationType.PumpModule && Module == LEGACY_RAW_PUCO_HKP0;
    }

    /// <summary>
    ///     Checks if this configuration represents PUCO PUMP 1 (module 0, address 0).
    /// </summary>
    public bool IsSpecialCasePump1()
    {
        // Unlike the HKP0 check, the address must also be 0.
        return ConfigType == ModuleConfigurationType.PumpModule && Module == LEGACY_RAW_PUCO_PUMP_1 && Address == 0;
    }

    /// <summary>
    ///     Checks if this configuration represents FUCO SENSOR 1 (module 8).
    /// </summary>
    public bool IsSpecialCaseSensor1()
    {
        // The sensor checks look at the module only, with any address.
        return ConfigType == ModuleConfigurationType.SensorModule && Module == LEGACY_RAW_FUCO_SENSOR_1_MODULE;
    }

    /// <summary>
    ///     Checks if this configuration represents FUCO SENSOR 2 (module 9).
    /// </summary>
    public bool IsSpecialCaseSensor2()
    {
        return ConfigType == ModuleConfigurationType.SensorModule && Module == LEGACY_RAW_FUCO_SENSOR_2_MODULE;
    }

    /// <summary>
    ///     Checks if this configuration represents FUCO SENSOR 3 (module 10).
    /// </summary>
    public bool IsSpecialCaseSensor3()
    {
        return ConfigType == ModuleConfigurationType.SensorModule && Module == LEGACY_RAW_FUCO_SENSOR_3_MODULE;
    }

    [JsonPropertyName("Module")]
    public int Module { get; }

    [JsonPropertyName("Address")]
    public int Address { get; }

    [JsonPropertyName("ConfigType")]
    public ModuleConfigurationType ConfigType { get; }

    #region Object Equality

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires an exact runtime type match, so a derived instance never equals a base one.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((ModuleAddressConfiguration)obj);
    }

    public bool Equals(ModuleAddressConfiguration other)
    {
        if (other is null)
        {
            return false;
        }

        // All three fields count, so the same module and address with another type are different.
        return ConfigType == other.ConfigType
            && Module == other.Module
            && Address == other.Address;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(
            Module,
            Address,
            (int)ConfigType);
    }

    public static bool operator ==(ModuleAddressConfiguration left, ModuleAddressConfiguration right)
    {
        return object.Equals(left, right);
    }

    public static bool operator !=(ModuleAddressConfiguration left, ModuleAddressConfiguration right)
    {
        return !object.Equals(left, right);
    }

    public override string ToString()
    {
        return $"module: {Module}, address: {Address}, type: {ConfigType}";
    }

    #endregion
}
