/*
 * Edits a module/port configuration as two separately bounded integers and reassembles them into a
 * ModuleConfigurationValue. The constructor checks the value and descriptor types and resolves
 * module and port limits, with fallbacks. It then builds the list of module numbers that carry
 * special-case text and only after that loads the current value, because the list and the display
 * shift both depend on the limits. When the pump-one special case lies in the module range, some
 * module numbers are shown one lower, and GetNewValue and UpdateIsPortValueRelevant undo that
 * shift. IDataErrorInfo validation checks each part against its limits.
 */
namespace Visualization.App.ViewModel.Dialog.Parameter;

using System.ComponentModel;

using Communication.Common.Caching;
using Communication.Common.Data.Configuration;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;

using Logging;

using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;
using Visualization.App.View.Helper.Data;

using DescriptorType = Communication.Common.Values.Descriptor.ModuleConfigurationType;

/// <summary>
/// View model for module port configuration parameter edit dialog.
/// </summary>
/// <remarks>
/// This takes in a <see cref="ModuleConfigurationValue"/> and provides all necessary properties
/// to edit the value.
/// </remarks>
internal class ModulePortParameterEditDialogViewModel : AbstractParameterEditDialogViewModel, IDataErrorInfo
{
    /// <summary>
    /// This is null when the descriptor has no default, which SetDefaultValue and
    /// FormattedDefaultValue both test.
    /// </summary>
    private readonly ModuleConfigurationValue? _defaultValue;
    private readonly ModuleConfigurationValueDescriptor _valueDescriptor;
    private readonly CacheKey _cacheKey;
    /// <summary>
    /// Set once in the constructor. It governs every mapping between the displayed module number
    /// and the stored one.
    /// </summary>
    private readonly bool _includesSpecialCasePumpOne;
    private LocalizedInt _backingFieldModuleValue;
    private LocalizedInt _backingFieldPortValue;
    private bool _backingFieldIsPortValueRelevant;
    private IReadOnlyList<LocalizedInt> _backingFieldAllowedModuleTextInputValues;


    public ModulePortParameterEditDialogViewModel(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor, bool doUseForcingRequest)
        : base(connection, valueAndDescriptor, doUseForcingRequest)
    {
        // The port counts as relevant until the current value is loaded and the real flag is
        // computed.
        _backingFieldIsPortValueRelevant = true;

        if (valueAndDescriptor.ValueDescriptor is not ModuleConfigurationValueDescriptor descriptor)
        {
            throw new InvalidOperationException("Cannot create a module port configuration parameter dialog for another descriptor type.");
        }

        if (valueAndDescriptor.Value is not ModuleConfigurationValue curValue)
        {
            throw new InvalidOperationException("Cannot create a module port configuration parameter dialog for another value type.");
        }

        _valueDescriptor = descriptor;
        _cacheKey = valueAndDescriptor.CacheKey;
        _defaultValue = descriptor.HasDefaultValue ? descriptor.DefaultValue : null;

        // Limits must exist first, because the allowed-input list walks the module range between
        // them.
        SetMinAndMaxValues(valueAndDescriptor, _valueDescriptor);
        AllowedModuleTextInputValues = GetAllowedModuleTextInputValues(ModuleMinValue.Value, ModuleMaxValue.Value, PortValue.Value, _valueDescriptor.ConfigurationType, out _includesSpecialCasePumpOne);
        if (_includesSpecialCasePumpOne)
        {
            // Shifts the module minimum value so that it accepts -1 as input
            ModuleMinValue = ModuleMinValue with
            {
                Value = ModuleMinValue.Value - 1
            };
        }

        // Loaded last so that the special-case display shift is known when the current module is
        // set.
        SetCurrentValues(curValue.Value);
    }


    #region Properties

    #region General

    /// <summary>
    /// Gets or sets the module value of this module port configuration parameter.
    /// </summary>
    public LocalizedInt ModuleValue
    {
        get => _backingFieldModuleValue;
        set
        {
            // Port relevance depends on the module, so it is recomputed only when SetBackingField
            // reports a change.
            if (SetBackingField(ref _backingFieldModuleValue, value))
            {
                UpdateIsPortValueRelevant();
            }
        }
    }

    public LocalizedInt PortValue
    {
        get => _backingFieldPortValue;
        set => SetBackingField(ref _backingFieldPortValue, value);
    }

    public bool IsPortValueRelevant
    {
        get => _backingFieldIsPortValueRelevant;
        private set => SetBackingField(ref _backingFieldIsPortValueRelevant, value);
    }

    public LocalizedInt ModuleMinValue { get; private set; }

    public LocalizedInt ModuleMaxValue { get; private set; }

    public LocalizedInt PortMinValue { get; private set; }

    public LocalizedInt PortMaxValue { get; private set; }

    public string FormattedCurrentValue => ValueConversionUtil.ToString(in ValueAndDescriptor, ConverterCulture);

    public string FormattedDefaultValue
    {
        get
        {
            // The default is wrapped with this parameter's descriptor and cache key so the shared
            // formatter renders it like the current value. Without a default the text is empty.
            if (!(_defaultValue is null))
            {
                var defaultValue = new ValueAndDescriptor(_valueDescriptor, _cacheKey, _defaultValue);
                return ValueConversionUtil.ToString(in defaultValue, ConverterCulture);
            }

            return string.Empty;
        }
    }

    public IReadOnlyList<LocalizedInt> AllowedModuleTextInputValues
    {
        get => _backingFieldAllowedModuleTextInputValues;
        private set => SetBackingField(ref _backingFieldAllowedModuleTextInputValues, value);
    }

    #endregion

    #endregion


    #region Overriden methods

    /// <summary>
    /// Only warns when there is no default. The module keeps its special-case text, and the port
    /// gets none.
    /// </summary>
    protected override void SetDefaultValue()
    {
        if (!HasDefaultValue || _defaultValue is null)
        {
            Logger.Warn($"Tried to set default value, although the value does not have a default value!");
            return;
        }

        var defaultValue = _defaultValue.Value;
        ModuleValue = new LocalizedInt(defaultValue.Module, defaultValue.ResolveSpecialCaseText());
        PortValue = new LocalizedInt(defaultValue.Port, null);
    }

    /// <summary>
    /// Maps the displayed module back to the stored one: with the special case active, a negative
    /// module is raised by one and the port is forced to 0. So a displayed -1 is saved as module 0,
    /// port 0.
    /// </summary>
    protected override IValue GetNewValue(Type originalValueType, string valueId)
    {
        var command = ModuleValue.Value;
        var alias = PortValue.Value;
        if (_includesSpecialCasePumpOne && command < 0)
        {
            command++;
            alias = 0;
        }
        var configuration = new ModulePortConfiguration(command, alias, _valueDescriptor.ConfigurationType);

        return new ModuleConfigurationValue(valueId, DateTime.Now, configuration, true);
    }

    /// <summary>
    /// Both parts are always validated. The result is true only when neither part yields an error
    /// text.
    /// </summary>
    protected override bool VerifyIsInputValid()
    {
        var moduleInputValid = string.IsNullOrEmpty(Validate(nameof(ModuleValue)));
        var portInputValid = string.IsNullOrEmpty(Validate(nameof(PortValue)));

        return moduleInputValid && portInputValid;
    }

    #endregion


    /// <summary>
    /// The module is shifted down by one only for a stored pump special-case configuration while
    /// the special case is active, so such a stored module 0 is shown as -1.
    /// </summary>
    private void SetCurrentValues(ModulePortConfiguration value)
    {
        var moduleValue = new LocalizedInt(value.Module, value.ResolveSpecialCaseText());
        if (_includesSpecialCasePumpOne && (value.IsSpecialCasePump1() || value.IsSpecialCasePumpHkp0()))
        {
            moduleValue = moduleValue with
            {
                Value = moduleValue.Value - 1
            };
        }
        var portValue = new LocalizedInt(value.Port, null);

        ModuleValue = moduleValue;
        PortValue = portValue;

        // Called explicitly because the ModuleValue setter recomputes relevance only on a change
        // and the PortValue setter never does.
        UpdateIsPortValueRelevant();
    }

    /// <summary>
    /// The module maximum starts at LocalizedInt.MinValue, the same sentinel as the minimum, so a
    /// bound that no source supplied can be detected. The port maximum starts at
    /// LocalizedInt.MaxValue. Referenced bounds overwrite static ones, and each bound sets the
    /// module and port parts together from one configuration.
    /// </summary>
    private void SetMinAndMaxValues(ValueAndDescriptor valueAndDescriptor, ModuleConfigurationValueDescriptor descriptor)
    {
        ModuleMinValue = LocalizedInt.MinValue;
        ModuleMaxValue = LocalizedInt.MinValue;
        PortMinValue = LocalizedInt.MinValue;
        PortMaxValue = LocalizedInt.MaxValue;

        if (descriptor.HasStaticMinValue && descriptor.MinValue.TryGet(out var minValue))
        {
            ModuleMinValue = new LocalizedInt(minValue.Value.Module, minValue.Value.ResolveSpecialCaseText());
            PortMinValue = new LocalizedInt(minValue.Value.Port, null);
        }

        if (descriptor.HasStaticMaxValue && descriptor.MaxValue.TryGet(out var maxValue))
        {
            ModuleMaxValue = new LocalizedInt(maxValue.Value.Module, maxValue.Value.ResolveSpecialCaseText());
            PortMaxValue = new LocalizedInt(maxValue.Value.Port, null);
        }

        if (valueAndDescriptor.HasReferencedLimits && valueAndDescriptor.TryGetReferencedLimits(out var minRefValue, out var maxRefValue))
        {
            if (minRefValue is ModuleConfigurationValue minRef)
            {
                ModuleMinValue = new LocalizedInt(minRef.Value.Module, minRef.Value.ResolveSpecialCaseText());
                PortMinValue = new LocalizedInt(minRef.Value.Port, null);
            }

            if (maxRefValue is ModuleConfigurationValue maxRef)
            {
                ModuleMaxValue = new LocalizedInt(maxRef.Value.Module, maxRef.Value.ResolveSpecialCaseText());
                PortMaxValue = new LocalizedInt(maxRef.Value.Port, null);
            }
        }

        CoerceMinMaxValues();
    }

    /// <summary>
    /// Each part falls back to 0..100, with a warning, when its bounds are missing or inverted. For
    /// example, module bounds 10 and 5 become 0 and 100.
    /// </summary>
    private void CoerceMinMaxValues()
    {
        if (ModuleMinValue == LocalizedInt.MinValue || ModuleMaxValue == LocalizedInt.MinValue)
        {
            Logging.Logger.Default().Warn("Could not fetch the minimum and/or maximum value for the module part of a module port configuration.");
            ModuleMinValue = LocalizedInt.Zero;
            ModuleMaxValue = new LocalizedInt(100, null);
        }
        if (ModuleMinValue > ModuleMaxValue)
        {
            Logging.Logger.Default().Warn("Received invalid minimum/maximum value combination for the module part of a module port configuration.");
            ModuleMinValue = LocalizedInt.Zero;
            ModuleMaxValue = new LocalizedInt(100, null);
        }

        if (PortMinValue == LocalizedInt.MinValue || PortMaxValue == LocalizedInt.MinValue)
        {
            Logging.Logger.Default().Warn("Could not fetch the minimum and/or maximum value for the port part of a module port configuration.");
            PortMinValue = LocalizedInt.Zero;
            PortMaxValue = new LocalizedInt(100, null);
        }
        if (PortMinValue > PortMaxValue)
        {
            Logging.Logger.Default().Warn("Received invalid minimum/maximum value combination for the port part of a module port configuration.");
            PortMinValue = LocalizedInt.Zero;
            PortMaxValue = new LocalizedInt(100, null);
        }
    }

    /// <summary>
    /// Undoes the pump-one shift exactly as GetNewValue does, so the relevance shown matches the
    /// configuration that would be saved.
    /// </summary>
    private void UpdateIsPortValueRelevant()
    {
        var command = ModuleValue.Value;
        var alias = PortValue.Value;
        if (_includesSpecialCasePumpOne && command < 0)
        {
            command++;
            alias = 0;
        }

        var config = new ModulePortConfiguration(command, alias, _valueDescriptor.ConfigurationType);
        IsPortValueRelevant = config.IsPortRelevant();
    }

    /// <summary>
    /// Walks the module range from maximum down to minimum with a fixed port and keeps only modules
    /// that have special-case text. Descending order matters: once the pump-one module is met, each
    /// later module at or below zero is stored one lower. Inserting at index 0 keeps the list
    /// ascending. For example, if module 1 is the pump-one case and modules 1 and 0 have text, the
    /// list is [-1, 1].
    /// </summary>
    private static IReadOnlyList<LocalizedInt> GetAllowedModuleTextInputValues(int moduleMin, int moduleMax, int portValue, DescriptorType configType, out bool includesPump1Case)
    {
        var collection = new List<LocalizedInt>();

        includesPump1Case = false;
        for (var configModule = moduleMax; configModule >= moduleMin; configModule--)
        {
            var configInstance = new ModulePortConfiguration(configModule, portValue, configType);
            if (configInstance.IsSpecialCasePump1())
            {
                includesPump1Case = true;
            }

            var specialCaseText = configInstance.ResolveSpecialCaseText();
            if (specialCaseText != null)
            {
                var newValue = includesPump1Case && configModule <= 0 ? configModule - 1 : configModule;
                collection.Insert(0, new LocalizedInt(newValue, specialCaseText));
            }
        }

        return collection;
    }

    #region From IDataErrorInfo

    /// <summary>
    /// There is no object-level error; errors are reported per property through the indexer.
    /// </summary>
    public string? Error => null;

    public string? this[string columnName] => Validate(columnName);

    /// <summary>
    /// Checks the part against its limits inclusively and returns the localized boundary message
    /// when it falls outside them. Each call overwrites IsInputValid with the result for this
    /// property alone. Any other property name returns an empty string and sets the flag to true.
    /// </summary>
    private string Validate(string propertyName)
    {
        string error = string.Empty;
        var valid = true;
        switch (propertyName)
        {
            case nameof(ModuleValue):
                if (ModuleValue > ModuleMaxValue || ModuleValue < ModuleMinValue)
                {
                    valid = false;
                    error = ViewLocalizationManager.Instance.VALIDATION_NUMBER_BOUNDARY_ERROR;
                }
                break;

            case nameof(PortValue):
                if (PortValue > PortMaxValue || PortValue < PortMinValue)
                {
                    valid = false;
                    error = ViewLocalizationManager.Instance.VALIDATION_NUMBER_BOUNDARY_ERROR;
                }
                break;
        }
        IsInputValid = valid;
        return error;
    }

    #endregion
}
