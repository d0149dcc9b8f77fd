/*
 * Describes a ModuleConfigurationValue together with the ModuleConfigurationType it must have.
 * Each constructor first passes the id and any bounds to the base. It then runs the configuration
 * type through VerifyArgument, which rejects Unknown with ArgumentException. All constructors are
 * public, including those where min, max or both are string ids of other values. No numeric bounds
 * are ever reported.
 */
using System;
using System.Text.Json.Serialization;
using Communication.Common.Values.Concrete;

namespace Communication.Common.Values.Descriptor;

/// <summary>
/// Describes a value of type <see cref="ModuleConfigurationValue"/>.
/// </summary>
[Serializable]
public class ModuleConfigurationValueDescriptor : AbstractValueDescriptor<ModuleConfigurationValue>
{
    /// <summary>
    /// Used for JSON; the type comes from the JSON property ConfigType, the name given to
    /// ConfigurationType.
    /// </summary>
    [JsonConstructor]
    public ModuleConfigurationValueDescriptor(string id, ModuleConfigurationType configurationType) : base(id)
    {
        // Runs after base(id), so an Unknown type throws only once the base constructor has
        // completed.
        ConfigurationType = VerifyArgument(configurationType);
    }

    public ModuleConfigurationValueDescriptor(
        string id,
        ModuleConfigurationType configurationType,
        ModuleConfigurationValue minValue,
        ModuleConfigurationValue maxValue) : base(id, minValue, maxValue)
    {
        ConfigurationType = VerifyArgument(configurationType);
    }

    public ModuleConfigurationValueDescriptor(string id,
                                              ModuleConfigurationType configurationType,
                                              ModuleConfigurationValue minValue,
                                              ModuleConfigurationValue maxValue,
                                              ModuleConfigurationValue defaultValue) : base(id, minValue,
        maxValue, defaultValue)
    {
        ConfigurationType = VerifyArgument(configurationType);
    }

    /// <summary>
    /// Both bounds are ids of other values, and the default is a fixed value.
    /// </summary>
    public ModuleConfigurationValueDescriptor(string id,
                                              ModuleConfigurationType configurationType,
                                              string minValueId,
                                              string maxValueId,
                                              ModuleConfigurationValue defaultValue) : base(id,
        minValueId,
        maxValueId, defaultValue)
    {
        ConfigurationType = VerifyArgument(configurationType);
    }

    public ModuleConfigurationValueDescriptor(string id,
                                              ModuleConfigurationType configurationType,
                                              ModuleConfigurationValue minValue,
                                              string maxValueId,
                                              ModuleConfigurationValue defaultValue) : base(id,
        minValue,
        maxValueId, defaultValue)
    {
        ConfigurationType = VerifyArgument(configurationType);
    }

    public ModuleConfigurationValueDescriptor(string id,
                                              ModuleConfigurationType configurationType,
                                              string minValueId,
                                              ModuleConfigurationValue maxValue,
                                              ModuleConfigurationValue defaultValue) : base(id,
        minValueId,
        maxValue, defaultValue)
    {
        ConfigurationType = VerifyArgument(configurationType);
    }

    /// <summary>
    /// Gets the type of module configuration that is expected.
    /// </summary>
    [JsonPropertyName("ConfigType")]
    public ModuleConfigurationType ConfigurationType { get; }

    /// <inheritdoc />
    [JsonIgnore]
    public override DescriptorType DescriptorType => DescriptorType.ModuleConfiguration;

    /// <summary>
    /// Returns its argument unchanged unless it is Unknown; every constructor assigns
    /// ConfigurationType through it.
    /// </summary>
    private static ModuleConfigurationType VerifyArgument(ModuleConfigurationType configurationType)
    {
        if (configurationType == ModuleConfigurationType.Unknown)
        {
            // Example: passing ModuleConfigurationType.Unknown to any constructor ends here, so no
            // descriptor is ever built with that type.
            throw new ArgumentException($"Specify a configuration type. The value '{ModuleConfigurationType.Unknown}' is not allowed here.");
        }

        return configurationType;
    }

    /// <summary>
    /// Always NaN with false, even when fixed min and max values were given to the constructor.
    /// </summary>
    public override bool TryGetStaticNumericMinValue(out double minValue)
    {
        minValue = double.NaN;
        return false;
    }

    public override bool TryGetStaticNumericMaxValue(out double maxValue)
    {
        maxValue = double.NaN;
        return false;
    }
}
