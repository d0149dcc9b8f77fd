using System;
using System.Text.Json.Serialization;
using Common.Localization;
using GalaSoft.MvvmLight.Ioc;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Data.Configuration;

/// <summary>
///     Represents a module port configuration containing module number, port number, and configuration type.
/// </summary>
[Serializable]
public class ModulePortConfiguration : IEquatable<ModulePortConfiguration>
{
    // Legacy encoding values for backward compatibility
    private const int LEGACY_RAW_PUCO_HKP0 = -1;
    private const int LEGACY_RAW_PUCO_PUMP_1 = 0;
    private const int LEGACY_RAW_FUCO_SENSOR_1_MODULE = 8;
    private const int LEGACY_RAW_FUCO_SENSOR_2_MODULE = 9;
    private const int LEGACY_RAW_FUCO_SENSOR_3_MODULE = 10;
    /// <summary>
    /// Legacy layout puts the module in bits 4-7 and the port in bits 0-3. For example, module 2
    /// and port 5 give 0x25 = 37.
    /// </summary>
    private const int NIBBLE_SELECTOR = 0x0F;
    private const int MODULE_NIBBLE_SHIFT_LEGACY = 4;
    private const int PORT_NIBBLE_SHIFT_LEGACY = 0;

    /// <summary>
    /// No range checks here. Values outside 0..15, other than the -1 pump module, do not survive
    /// the legacy encoding.
    /// </summary>
    [JsonConstructor]
    public ModulePortConfiguration(int module, int port, ModuleConfigurationType configType)
    {
        Module = module;
        Port = port;
        ConfigType = configType;
    }

    /// <summary>
    ///     Creates a special case configuration for PUCO HKP0 (raw value -1, module -1, port 0).
    /// </summary>
    internal static ModulePortConfiguration CreatePumpHkp0()
    {
        return new ModulePortConfiguration(LEGACY_RAW_PUCO_HKP0, 0, ModuleConfigurationType.PumpModule);
    }

    /// <summary>
    ///     Creates a configuration from a legacy integer encoding (internal for deserialization only).
    /// </summary>
    internal static ModulePortConfiguration FromIntegerLegacy(int rawValue, ModuleConfigurationType type)
    {
        // This must come before decoding. -1 has every bit set and would otherwise read as module
        // 15, port 15. Only the pump type gets this case.
        if (type == ModuleConfigurationType.PumpModule && rawValue == LEGACY_RAW_PUCO_HKP0)
        {
            return new ModulePortConfiguration(LEGACY_RAW_PUCO_HKP0, 0, type);
        }

        // Only bits 0-7 are read, and higher bits of rawValue are dropped.
        int moduleNum = (rawValue >> MODULE_NIBBLE_SHIFT_LEGACY) & NIBBLE_SELECTOR;
        int port = (rawValue >> PORT_NIBBLE_SHIFT_LEGACY) & NIBBLE_SELECTOR;

        return new ModulePortConfiguration(moduleNum, port, type);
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

        // Inverse of FromIntegerLegacy for module and port in 0..15, e.g. 2 and 5 give 37. A port
        // of 16 or more carries into the module nibble.
        return (Module << MODULE_NIBBLE_SHIFT_LEGACY) + Port;
    }

    /// <summary>
    ///     Checks if this configuration represents the special case PUCO HKP0 (module -1, port 0).
    /// </summary>
    public bool IsSpecialCasePumpHkp0()
    {
        // Matches on the module alone; the port is not checked.
        return ConfigType == ModuleConfigurationType.PumpModule && Module == LEGACY_RAW_PUCO_HKP0;
    }

    /// <summary>
    ///     Checks if this configuration represents PUCO PUMP 1 (module 0, port 0).
    /// </summary>
    public bool IsSpecialCasePump1()
    {
        // The port must also be 0, so a pump on module 0 with port 3 is an ordinary configuration.
        return ConfigType == ModuleConfigurationType.PumpModule && Module == LEGACY_RAW_PUCO_PUMP_1 && Port == 0;
    }

    /// <summary>
    ///     Checks if this configuration represents FUCO SENSOR 1 (module 8).
    /// </summary>
    public bool IsSpecialCaseSensor1()
    {
        // The sensor checks look at the module only, with any port.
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

    /// <summary>
    ///     Resolves the special case text for this configuration.
    /// </summary>
    /// <returns>The special case text if this is a special configuration, otherwise null.</returns>
    public string? ResolveSpecialCaseText()
    {
        // The five cases differ by type or module, so at most one matches. Returns null when none
        // matches or when no ILocalizedTexts is registered.
        if (IsSpecialCasePumpHkp0())
        {
            return GetLocalizedAppTexts()?.TXT_MODULE_CONFIG_PUMP_HKP0;
        }

        if (IsSpecialCasePump1())
        {
            return GetLocalizedAppTexts()?.TXT_MODULE_CONFIG_PUMP_1;
        }

        if (IsSpecialCaseSensor1())
        {
            return GetLocalizedAppTexts()?.TXT_MODULE_CONFIG_SENSOR_1;
        }

        if (IsSpecialCaseSensor2())
        {
            return GetLocalizedAppTexts()?.TXT_MODULE_CONFIG_SENSOR_2;
        }

        if (IsSpecialCaseSensor3())
        {
            return GetLocalizedAppTexts()?.TXT_MODULE_CONFIG_SENSOR_3;
        }

        return null;
    }

    /// <summary>
    ///     Retrieves the localized app texts service instance.
    /// </summary>
    /// <returns>The localized texts instance or null if not available.</returns>
    private static ILocalizedTexts? GetLocalizedAppTexts()
    {
        // Checked first so a missing registration yields null instead of asking the container for
        // an unregistered service.
        if (!SimpleIoc.Default.IsRegistered<ILocalizedTexts>())
        {
            return null;
        }

        return SimpleIoc.Default.GetInstance<ILocalizedTexts>();
    }

    /// <summary>
    ///     Checks if the port value is relevant for this configuration.
    /// </summary>
    /// <returns>True if port is relevant, false if it should be ignored.</returns>
    public bool IsPortRelevant()
    {
        // The port is ignored for exactly the cases that have a special text. Keep this list in
        // step with ResolveSpecialCaseText.
        if (IsSpecialCasePumpHkp0() || IsSpecialCasePump1())
        {
            return false;
        }

        if (IsSpecialCaseSensor1() || IsSpecialCaseSensor2() || IsSpecialCaseSensor3())
        {
            return false;
        }

        return true;
    }

    public override string ToString()
    {
        // Goes through ResolveSpecialCaseText and the IoC container. The parentheses are empty for
        // ordinary configurations or when no texts are registered.
        return $"module: {Module}, port: {Port}, type: {ConfigType} ({ResolveSpecialCaseText()})";
    }

    [JsonPropertyName("Module")]
    public int Module { get; }

    [JsonPropertyName("Port")]
    public int Port { get; }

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

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((ModulePortConfiguration)obj);
    }

    public bool Equals(ModulePortConfiguration other)
    {
        if (other is null)
        {
            return false;
        }

        // All three fields count, so the same module and port with another type are different.
        return ConfigType == other.ConfigType
            && Module == other.Module
            && Port == other.Port;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(
            Module,
            Port,
            (int)ConfigType);
    }

    public static bool operator ==(ModulePortConfiguration left, ModulePortConfiguration right)
    {
        return object.Equals(left, right);
    }

    public static bool operator !=(ModulePortConfiguration left, ModulePortConfiguration right)
    {
        return !object.Equals(left, right);
    }

    #endregion
}
