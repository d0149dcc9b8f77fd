/*
 * Supplies the integer-specific parts of a numeric edit dialog whose working type is Int128, which
 * holds every Int32, Int64, UInt32 and UInt64 value without loss. The overrides provide the
 * initial value, the default, the step width, the allowed range, the native type range with its
 * label, and symbolic display strings. GetNewValue then turns the edited Int128 back into an
 * IValue of the original kind. Limits come from the descriptor's static bounds, and referenced
 * values can replace them. Analog output values are handled alongside signed and unsigned
 * integers.
 */
namespace Visualization.App.ViewModel.Dialog.Parameter;


using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;

using Visualization.App.Utils;

using System.ComponentModel;

/// <summary>
/// View model for an integer parameter edit dialog.
/// </summary>
/// <remarks>
/// This takes in a value with an integer type (that can be converted to <see cref="System.Int128"/>
/// via <see cref="ValueConversionUtil"/>) and provides all necessary properties to edit the value.
/// </remarks>
internal class IntegerParameterEditDialogViewModel : AbstractNumericParameterEditDialogViewModel<Int128>
{
    public IntegerParameterEditDialogViewModel(IBoilerConnection connection, ValueAndDescriptor valueAndDescriptor, bool doUseForcingRequest)
        : base(connection, valueAndDescriptor, doUseForcingRequest)
    {
        // Integers have no fractional part, so the shared numeric state is fixed to zero decimals
        // at construction.
        Decimals = 0;
    }


    #region Overriden methods

    /// <summary>
    /// An invalid value falls back to 0 with a warning instead of throwing. A valid value that
    /// ValueConversionUtil cannot turn into Int128 ends in ArgumentOutOfRangeException.
    /// </summary>
    protected override Int128 GetInitialValue(in IValue value)
    {
        if (!value.IsValid)
        {
            Logger.Warn("[IntegerParameterEditDialogViewModel.GetInitialValue] Invalid value.");
            return 0;
        }

        if (ValueConversionUtil.TryConvertToNumericInt128Value(in value, out var numericValue))
        {
            return numericValue;
        }

        throw new ArgumentOutOfRangeException(nameof(value), $"Value type '{value?.GetType().Name}' not supported or not implemented for a numeric value edit dialog.");
    }

    /// <summary>
    /// Without a descriptor default the result is 0. Otherwise the concrete descriptor type decides
    /// where the default lives: analog output wraps it and needs .Value, while the signed and
    /// unsigned descriptors expose it directly. Any other descriptor type throws even though
    /// HasDefaultValue was true.
    /// </summary>
    protected override Int128 GetDefaultValue(in IValueDescriptor valueDescriptor)
    {
        if (!valueDescriptor.HasDefaultValue)
        {
            return 0;
        }

        return valueDescriptor switch
        {
            AnalogOutputValueDescriptor analogOutputDescriptor => analogOutputDescriptor.DefaultValue.Value,
            IntValueDescriptor intDescriptor => intDescriptor.DefaultValue,
            UnsignedIntValueDescriptor uintDescriptor => uintDescriptor.DefaultValue,
            _ => throw new ArgumentOutOfRangeException(nameof(valueDescriptor), $"Value descriptor type '{valueDescriptor.GetType().Name}' not supported or not implemented for a numeric value edit dialog.")
        };
    }

    /// <summary>
    /// Matches the generic numeric descriptor for long, ulong and int step widths and widens each
    /// to Int128. Unmatched descriptors yield -1, and any zero or negative width becomes 1, so a
    /// descriptor reporting step 0 still gives a usable step of 1.
    /// </summary>
    protected override Int128 GetValueStepWidth(in IValueDescriptor valueDescriptor)
    {
        Int128 width = valueDescriptor switch
        {
            INumericValueDescriptor<long> int64Descriptor => int64Descriptor.StepWidth,
            INumericValueDescriptor<ulong> uint64Descriptor => uint64Descriptor.StepWidth,
            INumericValueDescriptor<int> int32Descriptor => int32Descriptor.StepWidth,
            _ => -1
        };

        return width > 0 ? width : 1;
    }

    /// <summary>
    /// Starts from inverted sentinels (min at Int128.MaxValue, max at Int128.MinValue) so the final
    /// check can tell which bound was never set. Static limits are read first and referenced limits
    /// afterwards, so the referenced limits win when present. An unhandled descriptor type throws
    /// only when static limits are flagged.
    /// </summary>
    protected override void GetMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out Int128 minValue, out Int128 maxValue)
    {
        minValue = Int128.MaxValue;
        maxValue = Int128.MinValue;

        if (valueAndDescriptor.HasStaticLimits)
        {
            switch (valueAndDescriptor.ValueDescriptor)
            {
                // Each bound is taken only if it is flagged static and TryGet yields a value; a
                // missing bound keeps its sentinel.
                case AnalogOutputValueDescriptor aoDescriptor:
                    if (aoDescriptor.HasStaticMinValue && aoDescriptor.MinValue.TryGet(out var aoMinValue))
                    {
                        minValue = aoMinValue.Value;
                    }
                    if (aoDescriptor.HasStaticMaxValue && aoDescriptor.MaxValue.TryGet(out var aoMaxValue))
                    {
                        maxValue = aoMaxValue.Value;
                    }
                    break;
                case IntValueDescriptor intDescriptor:
                    if (intDescriptor.HasStaticMinValue && intDescriptor.MinValue.TryGet(out var int32MinValue))
                    {
                        minValue = int32MinValue;
                    }
                    if (intDescriptor.HasStaticMaxValue && intDescriptor.MaxValue.TryGet(out var int32MaxValue))
                    {
                        maxValue = int32MaxValue;
                    }
                    break;
                case UnsignedIntValueDescriptor uintDescriptor:
                    if (uintDescriptor.HasStaticMinValue && uintDescriptor.MinValue.TryGet(out var uint32MinValue))
                    {
                        minValue = uint32MinValue;
                    }
                    if (uintDescriptor.HasStaticMaxValue && uintDescriptor.MaxValue.TryGet(out var uint32MaxValue))
                    {
                        maxValue = uint32MaxValue;
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(valueAndDescriptor), $"Value descriptor type '{valueAndDescriptor.ValueDescriptor?.GetType().Name}' not supported or not implemented for a numeric value edit dialog.");
            }
        }
        // The conversion call assigns the out argument itself, so a non-null referenced bound
        // replaces the static one and a null one leaves it unchanged.
        if (valueAndDescriptor.HasReferencedLimits && valueAndDescriptor.TryGetReferencedLimits(out var minRefValue, out var maxRefValue))
        {
            if (minRefValue != null)
            {
                ValueConversionUtil.TryConvertToNumericInt128Value(in minRefValue, out minValue);
            }

            if (maxRefValue != null)
            {
                ValueConversionUtil.TryConvertToNumericInt128Value(in maxRefValue, out maxValue);
            }
        }

        // A bound still at its sentinel was supplied by neither source. For example, a static
        // minimum with no maximum and no referenced maximum ends here in an exception.
        if (minValue == Int128.MaxValue || maxValue == Int128.MinValue)
        {
            throw new Exception("Failed to set minimum and/or maximum value!");
        }
    }

    /// <summary>
    /// Reports the full range of the value's native type plus a short label. Analog output values
    /// return false with 0 to 100 and no label. Signed values map Int64 to the long range and other
    /// IntTypes to the int range. Unsigned values map UInt64 to 0..ulong.MaxValue and UInt32 to
    /// 0..uint.MaxValue. Values of any other kind get the int range labelled Int32.
    /// </summary>
    protected override bool GetActualTypeMinAndMaxValue(in ValueAndDescriptor valueAndDescriptor, out Int128 minValue, out Int128 maxValue, out string formattedValueRange)
    {
        var descriptor = valueAndDescriptor.ValueDescriptor;
        var value = valueAndDescriptor.Value;

        if (descriptor is AnalogOutputValueDescriptor)
        {
            minValue = 0;
            maxValue = 100;
            formattedValueRange = string.Empty;
            return false;
        }

        if (value is IntValue int32Value)
        {
            switch (int32Value.Type)
            {
                case IntType.Int32:
                    minValue = int.MinValue;
                    maxValue = int.MaxValue;
                    formattedValueRange = "Int32";
                    break;
                case IntType.Int64:
                    minValue = long.MinValue;
                    maxValue = long.MaxValue;
                    formattedValueRange = "Int64";
                    break;
                default:
                    minValue = int.MinValue;
                    maxValue = int.MaxValue;
                    formattedValueRange = "Int32";
                    break;
            }
            return true;
        }

        if (value is UnsignedIntValue uint32Value)
        {
            switch (uint32Value.Type)
            {
                case UIntType.UInt32:
                    minValue = 0U;
                    maxValue = uint.MaxValue;
                    formattedValueRange = "UInt32";
                    break;
                case UIntType.UInt64:
                    minValue = 0UL;
                    maxValue = ulong.MaxValue;
                    formattedValueRange = "UInt64";
                    break;
                default:
                    minValue = int.MinValue;
                    maxValue = int.MaxValue;
                    formattedValueRange = "UInt32";
                    break;
            }
            return true;
        }

        minValue = int.MinValue;
        maxValue = int.MaxValue;
        formattedValueRange = "Int32";
        return true;
    }

    /// <summary>
    /// Both outputs are 0, and false reports that integer parameters have no reference range here.
    /// </summary>
    protected override bool GetMinAndMaxRefValue(in ValueAndDescriptor valueAndDescriptor, in Int128 minValue, in Int128 maxValue, out Int128 minRefValue, out Int128 maxRefValue)
    {
        minRefValue = 0;
        maxRefValue = 0;
        return false;
    }

    /// <summary>
    /// Replaces the boundary constants of the common integer types with a symbolic name followed by
    /// the unit. The constants are all distinct, so the test order does not affect the result:
    /// 4294967295 matches only uint.MaxValue and formats as "UInt32.MaxValue" plus the unit. Any
    /// other number returns false with an empty string.
    /// </summary>
    protected override bool TryGetSpecialFormattedValueString(Int128 numericValue, out string formattedString)
    {
        if ((Int128)int.MinValue == numericValue)
        {
            formattedString = "Int32.MinValue " + UnitString;
            return true;
        }

        if ((Int128)int.MaxValue == numericValue)
        {
            formattedString = "Int32.MaxValue " + UnitString;
            return true;
        }

        if ((Int128)uint.MaxValue == numericValue)
        {
            formattedString = "UInt32.MaxValue " + UnitString;
            return true;
        }

        if ((Int128)long.MinValue == numericValue)
        {
            formattedString = "Int64.MinValue " + UnitString;
            return true;
        }

        if ((Int128)long.MaxValue == numericValue)
        {
            formattedString = "Int64.MaxValue " + UnitString;
            return true;
        }

        if ((Int128)ulong.MaxValue == numericValue)
        {
            formattedString = "UInt64.MaxValue " + UnitString;
            return true;
        }

        formattedString = string.Empty;
        return false;
    }

    /// <summary>
    /// Rebuilds an IValue of the original kind from EditableValue, stamped with local time. An
    /// analog output becomes a manual value carrying EditableValue narrowed to int, unless the mode
    /// is Auto, in which case no number is stored.
    /// </summary>
    protected override IValue GetNewValue(Type originalValueType, string valueId)
    {
        if (originalValueType == typeof(AnalogOutputValue))
        {
            return ValueMode != ValueMode.Auto
                ? AnalogOutputValue.CreateManualValue(valueId, DateTime.Now, (int)EditableValue, isEditable: true)
                : AnalogOutputValue.CreateAutomaticValue(valueId, DateTime.Now, isEditable: true);
        }

        if (originalValueType == typeof(UnsignedIntValue))
        {
            // The unsigned width of the current value is kept, defaulting to UInt32 when the
            // current value is not an UnsignedIntValue.
            var unsignedDataType = (ValueAndDescriptor.Value as UnsignedIntValue)?.Type ?? UIntType.UInt32;
            return new UnsignedIntValue(valueId, DateTime.Now, (ulong)EditableValue, isEditable: true, type: unsignedDataType);
        }

        // Any other original type is logged but still produced as a signed IntValue. It keeps the
        // current IntType if there is one, and Int32 otherwise.
        if (originalValueType != typeof(IntValue))
        {
            Logger.Warn($"[{nameof(IntegerParameterEditDialogViewModel)}.{nameof(GetNewValue)}] Original value type: {originalValueType.Name}");
        }

        var dataType = (ValueAndDescriptor.Value as IntValue)?.Type ?? IntType.Int32;

        return new IntValue(valueId, DateTime.Now, (long)EditableValue, isEditable: true, type: dataType);
    }

    #endregion
}
