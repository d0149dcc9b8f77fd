/*
 * Turns the menu, parameter, current-value, string-text and counter lists read from a boiler
 * controller into value descriptors that give each menu entry a type, limits, texts, category and
 * permissions. ConvertToValueDescriptor is the main path. It picks a private builder by the
 * entry's display type and the controller type, then sets caption and info text ids, category,
 * configuration info and permissions on whatever the builder returns, and last narrows limits for
 * counter values. Builders report failure by returning null and filling an error string, which the
 * main path turns into one log message. The two public status builders make read-only descriptors
 * from string lists alone, and UpdateFullQualifiedCaptionTextIds runs separately over finished
 * components to prefix each value caption with its menu's caption.
 */
using Common;
using Common.Util;
using System.Runtime.CompilerServices;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Data.Configuration;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.State;
using log4net;
using Logging;
using BoilerControllerType = Common.BoilerControllerType;
using ComponentType = Communication.Common.Api.Requests.Components.ComponentType;
using Permission = Communication.Common.Api.Requests.Permission;

namespace Communication.Legacy.Util
{
    /// <summary>
    /// Holds only the context and its logger. Apart from the context flag read for manual-operation
    /// entries, nothing is kept between calls, so one instance can convert entries for several
    /// menus in turn.
    /// </summary>
    internal class ValueDescriptorUtil
    {
        private readonly Context _context;
        private readonly ILog _logger;

        /// <summary>
        /// Upper character bound for the free-text descriptor built for PumpControllerMode on the
        /// Ultratronic controller; the lower bound there is zero.
        /// </summary>
        private const int MAX_TEXT_VALUE_LENGTH = 250;

        public ValueDescriptorUtil(Context context)
        {
            // A null context throws here, so later code reads _context and _logger without checks.
            // The logger reference is copied once, so assigning a different logger to the context
            // afterwards does not reach this instance.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _logger = _context.Logger;
        }

        /// <summary>
        /// Returns null in three ways: the builder for the display type fails, which is logged
        /// below; a SelectionMenuOptions entry is filtered out; or the entry is
        /// ShowOperationalState. The last two are dropped without logging. currentValuesMeta and
        /// parameterValuesMeta are keyed by the entry's ParamId, and a null
        /// counterValuesInformation turns off counter handling. An unsupported controller type on a
        /// StringParameterSecondaryBoiler entry throws ArgumentException out of this method instead
        /// of returning null.
        /// </summary>
        public IValueDescriptor? ConvertToValueDescriptor(MenuListEntryReply menuListEntry,
            IReadOnlyDictionary<ushort, CurrentValuesListEntryReply> currentValuesMeta,
            IReadOnlyDictionary<ushort, ParameterListEntryReply> parameterValuesMeta,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts,
            IReadOnlyDictionary<ushort, byte>? counterValuesInformation,
            BoilerControllerType type)
        {
            // The raw ParamId is the lookup key into all three metadata dictionaries, while
            // valueId is the identifier given to every descriptor built below.
            ushort rawParamId = menuListEntry.ParamId;
            string valueId = UniqueIdUtil.GetUniqueId(menuListEntry);
            
            // Entries start read-only; only branches that set this to false, directly or through a
            // builder's out parameter, get a write permission at the end.
            bool isReadonly = true;
            string additionalErrorInfo = string.Empty;
            bool logAsWarningInsteadOfError = true;
            // Set by the branches that choose their own ValueCategory, so the display-type default
            // applied after the switch does not overwrite it.
            bool skipDefaultValueCategoryAssignment = false;
            
            // Stays null when a builder fails; every branch either assigns it or returns.
            IValueDescriptorWritable? result = null;
            
            TextId captionTextId;
            TextId infoTextId;

            switch (menuListEntry.DisplayType)
            {
                // Boolean parameters take only their default from the parameter list; no scaled
                // minimum or maximum is read for them.
                case MenuEntryDisplayType.BooleanParameter:
                    result = CreateBooleanParameterValueDescriptor(valueId, parameterValuesMeta, rawParamId);
                    if (result == null)
                    {
                        additionalErrorInfo = "Matching parameter list entry was not found.";
                    }

                    // Set even when no parameter was found; a null result returns before
                    // permissions are assigned, so the flag has no effect then.
                    isReadonly = false;
                    break;
                case MenuEntryDisplayType.IntegerParameter:
                    // A nonzero DecimalPlaces selects a float descriptor with unrounded double
                    // limits; zero decimal places selects an int descriptor whose scaled limits
                    // are rounded to whole numbers.
                    if (parameterValuesMeta.TryGetValue(rawParamId, out ParameterListEntryReply intParamInfo))
                    {
                        /* NOTE: "ReferenceId" == "ParamId" & DisplayType.IntegerParameter -- see `GetUniqueParameterReferenceIds()` */
                        result = intParamInfo.DecimalPlaces > 0
                            ? CreateFloatParameterValueDescriptor(valueId, intParamInfo, menuListEntry.DisplayType)
                            : CreateIntParameterValueDescriptor(valueId, intParamInfo, menuListEntry.DisplayType);
                    }
                    else
                    {
                        additionalErrorInfo = "Matching parameter list entry was not found.";
                    }

                    isReadonly = false;
                    break;
                case MenuEntryDisplayType.IntegerReadonly:
                    /* WARNING: These are "current value" display types. */
                case MenuEntryDisplayType.IntegerUnsignedReadonly:
                    // Both readonly integer types read the current values list, not the parameter
                    // list, and leave isReadonly true. Their descriptors carry no limits from this
                    // switch; the counter step at the end of the method may add a range.
                    if (currentValuesMeta.TryGetValue(rawParamId, out CurrentValuesListEntryReply meta))
                    {
                        result = meta.DecimalPlaces > 0
                            ? CreateFloatValueDescriptor(valueId, meta) 
                            : CreateIntValueDescriptor(valueId, meta);
                    }
                    else
                    {
                        additionalErrorInfo = "Matching current values list entry was not found.";
                    }

                    break;
                // Returns null when the context does not support digital manual operation values,
                // which then goes to the failure log with an empty additional info.
                case MenuEntryDisplayType.ManualOperationBinaryOutput:
                    result = CreateManualOperationValueDescriptor(valueId);
                    break;
                case MenuEntryDisplayType.BinaryOutputManipulatable:
                    result = CreateDigitalValueDescriptor(valueId);
                    break;
                case MenuEntryDisplayType.AnalogOutputManipulatable:
                // Two display types share the analog output descriptor, and neither reads any
                // metadata, so this branch cannot fail.
                case MenuEntryDisplayType.TwoValuesEntry:
                    result = CreateAnalogOutputValueDescriptor(valueId);
                    break;
                case MenuEntryDisplayType.BinaryInputManipulatable:
                    result = CreateDigitalValueDescriptor(valueId);
                    break;

                case MenuEntryDisplayType.PumpControllerMode:
                    // Ultratronic controllers get a writable free-text value of up to
                    // MAX_TEXT_VALUE_LENGTH characters instead of a selection; other controller
                    // types select from string list 18 and take their read-only state from the
                    // builder.
                    if (type == BoilerControllerType.UltratronicController)
                    {
                        result = CreateFreeTextStringParameterDescriptor(valueId);
                        isReadonly = false;
                    }
                    else
                    {
                        result = CreateStringSelectionParameterDescriptor(valueId,
                            18, stringParameterTexts,
                            parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    }
                    break;
                case MenuEntryDisplayType.StringParameterSecondaryBoiler:
                    // The number chosen here is passed on as the string list id. Example: an
                    // Ultratronic entry with ParamId 442 reads list 5, one with ParamId 300 reads
                    // list 300, and a controller type other than the two handled throws before any
                    // descriptor is built.
                    int captionId = type switch
                        {
                            BoilerControllerType.SingleBoiler => 5,
                            BoilerControllerType.UltratronicController => menuListEntry.ParamId == 442
                                ? 5
                                : menuListEntry.ParamId,
                            _ => throw new ArgumentException("Invalid type for legacy API", nameof(type))
                        };

                    result = CreateStringSelectionParameterDescriptor(valueId,
                        captionId, stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType,
                        out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.WeekdayParameter:
                case MenuEntryDisplayType.SwitchingTimesWeekdayParameter:
                    // Both weekday display types select from string list 8 and stay writable only
                    // if the builder reports a usable range.
                    result = CreateStringSelectionParameterDescriptor(valueId, 8,
                        stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType,
                        out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.StringSelectionOperationMode:
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        7, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly,
                        out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.SelectionIgnitionMode:
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        4, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly,
                        out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.SelectionMenuControlDevices:
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        6, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    // Overrides the builder's out value, so this entry stays read-only even when
                    // its parameter has distinct constant limits.
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.SelectionMaterial:
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        3, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly,
                        out additionalErrorInfo);
                    // Same forced read-only override as above, after list 3 has been read.
                    isReadonly = true;
                    break;

                case MenuEntryDisplayType.HeatingCircuitOperationMode:
                    // Heating circuit operation modes use list 30, the same list
                    // CreateHeatingCircuitStatusValueDescriptor uses for its status descriptor.
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        30, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType,
                        out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.BoilerSelectionP4:
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        1, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    // Forced read-only regardless of the limits found for list 1.
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.BoilerSelection:
                    // Reads two string lists, 0 and 2, for one value. This builder has no
                    // read-only output, so the line after it decides write access.
                    result = CreateDoubleStringSelectionParameterDescriptor(valueId,
                        0,
                        2,
                        stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType,
                        out additionalErrorInfo);
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.StringReadonlyRemoteAdjuster:
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        13, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    // Forced read-only regardless of the parameter's limits.
                    isReadonly = true;
                    break;
                case MenuEntryDisplayType.AssignHeatingCircuitToADisplay:
                    // Lists 14 and 15 both keep whatever read-only state the builder reports.
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        14,
                        stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.AssignDhwTankToADisplay:
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        15, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.StringListSelectionParameter:
                    // The entry's ImageId is used as the string list id for generic string list
                    // selections, so the options come from whichever list the menu entry names
                    // there.
                    result = CreateStringSelectionParameterDescriptor(valueId, menuListEntry.ImageId,
                        stringParameterTexts, parameterValuesMeta, rawParamId, menuListEntry.DisplayType,
                        out isReadonly, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.StringListSelectionReadonly:
                    // The readonly variant reads current values, not parameters, and yields a
                    // selection without limits or write permission.
                    result = CreateStringSelectionValueDescriptor(valueId, menuListEntry.ImageId,
                        stringParameterTexts, currentValuesMeta, rawParamId, out additionalErrorInfo);
                    break;

                case MenuEntryDisplayType.TimeParameter:
                    // Time parameters become writable only when their parameter entry is found;
                    // otherwise the null result leads to the failure log below.
                    if (parameterValuesMeta.TryGetValue(rawParamId, out ParameterListEntryReply timeParamInfo))
                    {
                        result = CreateTimeParameterDescriptor(valueId, timeParamInfo, menuListEntry.DisplayType);
                        isReadonly = false;
                    }
                    else
                    {
                        additionalErrorInfo = "Matching parameter list entry was not found for time parameter.";
                    }
                    break;
                case MenuEntryDisplayType.TimeScheduleReserved:
                    // Only SingleBoiler controllers get a time schedule descriptor, which can fail
                    // with its own error text through the ref argument; other controllers get a
                    // read-only string.
                    result = type == BoilerControllerType.SingleBoiler
                        ? CreateTimeScheduleParameterDescriptor(valueId, menuListEntry, ref additionalErrorInfo)
                        : CreateStringValueDescriptor(valueId);
                    // Write access follows the branch taken above: the schedule is writable, the
                    // string fallback is not.
                    isReadonly = type != BoilerControllerType.SingleBoiler;
                    if (!string.IsNullOrEmpty(additionalErrorInfo))
                    {
                        logAsWarningInsteadOfError = true;
                    }
                    break;
                case MenuEntryDisplayType.StringReadonly:
                    // The builder's read-only flag is discarded, so isReadonly keeps its initial
                    // true even though list 19 is built as a selection.
                    result = CreateStringSelectionParameterDescriptor(valueId,
                        19, stringParameterTexts,
                        parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out _, out additionalErrorInfo);
                    break;
                case MenuEntryDisplayType.PumpConfigurationMenu:
                case MenuEntryDisplayType.SensorConfigurationMenu:
                    // Pump and sensor configuration menus become writable module configuration
                    // values; the builder chooses pump or sensor from the display type.
                    result = CreateModuleConfigurationParameterDescriptor(valueId, parameterValuesMeta, rawParamId, menuListEntry.DisplayType, out additionalErrorInfo);
                    isReadonly = false;
                    break;
                case MenuEntryDisplayType.ConfigurationMenu:
                    // The builder decides from the entry's NextLevel whether the default category
                    // may be applied afterwards.
                    result = CreateConfigurationSelectionMenuValueDescriptor(valueId, menuListEntry,
                        out skipDefaultValueCategoryAssignment);
                    break;
                case MenuEntryDisplayType.SelectionMenuOptions:
                    // A null here means the entry's NextLevel is not in the accepted set, so the
                    // entry is dropped without being logged as a failure.
                    result = CreateOptionSelectionMenuValueDescriptor(valueId, menuListEntry);
                    if (result == null)
                    {
                        return null; // skip!
                    }
                    break;
                case MenuEntryDisplayType.OptionsMenu:
                case MenuEntryDisplayType.OptionsMenuIfNoConfiguration:
                    result = CreateOptionsValueDescriptor(valueId);
                    break;
                case MenuEntryDisplayType.ShowOperationalState:
                    // Operational state entries are not turned into descriptors by this method; a
                    // status descriptor with this display type in its id is built by
                    // CreateBoilerStatusValueDescriptor.
                    return null; // skip!
                case MenuEntryDisplayType.MenuSelectionSmallText:
                    result = CreateStringValueDescriptor(valueId);
                    // On controllers other than SingleBoiler these entries keep the TitleAndMenu
                    // category, which also keeps them out of the counter adjustment at the end.
                    if (type != BoilerControllerType.SingleBoiler)
                    {
                        result.ValueCategory = ValueCategory.TitleAndMenu;
                        skipDefaultValueCategoryAssignment = true;
                    }
                    break;
                // Any other display type becomes a read-only string; the Overview category set by
                // CreateStringValueDescriptor is replaced by the default category assignment
                // below.
                default:
                    /* WARNING: MenuEntryDisplayType enumaration also contains commands */
                    result = CreateStringValueDescriptor(valueId);
                    break;
            }

            // All builder failures reach this point with additionalErrorInfo set by their branch;
            // the early returns above bypass this logging.
            if (result == null)
            {
                LogValueDescriptorError(menuListEntry, additionalErrorInfo, logAsWarningInsteadOfError);
                return null;
            }

            // Caption text is keyed by the entry's ListIndex and info text by its InfoId; both are
            // set after the switch, so no builder needs either value.
            captionTextId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.Caption, menuListEntry.ListIndex);
            infoTextId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.InfoText, menuListEntry.InfoId);

            result.CaptionTextId = captionTextId;
            result.InfoTextId = infoTextId;

            // Skipped only for ConfigurationMenu submenus and non-SingleBoiler
            // MenuSelectionSmallText entries, whose TitleAndMenu category was set above; every
            // other descriptor has any builder-set category replaced here.
            if (!skipDefaultValueCategoryAssignment)
            {
                result.ValueCategory = UniqueIdUtil.GetCategory(menuListEntry.DisplayType);
            }

            result.ConfigurationInfo = GetConfigurationInfo(menuListEntry);
            // Read permission is the entry's permission converted to the common type; the write
            // permission below depends on it.
            result.ReadPermission = EnumConversionUtil.ToCommonType(menuListEntry.Permission);
            // Writable entries copy the read permission and read-only ones get None, which
            // overwrites any WritePermission a builder set.
            result.WritePermission = isReadonly 
                ? Permission.None 
                : result.ReadPermission;
            
            // Counter ranges apply only when counter information was passed and the final category
            // is Overview, so an entry whose id is a counter id but whose category is something
            // else keeps its limits.
            if (counterValuesInformation != null
                && result.ValueCategory == ValueCategory.Overview)
            {
                AdjustToCounterValueIfNecessary(counterValuesInformation, rawParamId, menuListEntry.DisplayType, result);
            }

            return result;
        }

        /// <summary>
        /// Supports COUNTER entries provided by <see cref="Communication.Legacy.ProtocolImpl.CounterValuesListReply"/>
        /// <br />
        /// Expects param id to be either a fixed counter valueId or a counter array valueId.
        /// </summary>
        private void AdjustToCounterValueIfNecessary(
            IReadOnlyDictionary<ushort, byte> counterValuesInformation,
            ushort rawParamId,
            MenuEntryDisplayType displayType,
            IValueDescriptorWritable result)
        {
            if (counterValuesInformation == null)
            {
                return;
            }

            // An id counts as a counter either by being a fixed counter id or by being a key in
            // the counter array information; ids that are neither leave the descriptor unchanged.
            bool isFixedIdCounter = ReservedValueIds.CounterValues.IsFixedIdCounterValue(rawParamId);
            bool isDynamicCounter = counterValuesInformation.ContainsKey(rawParamId);
            if (!isFixedIdCounter && !isDynamicCounter)
            {
                return;
            }

            // A match in both sources only adds a warning; processing then continues as for a
            // single match.
            if (isFixedIdCounter && isDynamicCounter)
            {
                _logger.Warn($"[{nameof(ValueDescriptorUtil)}.{nameof(AdjustToCounterValueIfNecessary)}] {rawParamId} is a fixed counter ID and a counter array ID!");
                /* Trust counter array information */
            }

            // The category becomes Counter before the type checks, so even a descriptor type with
            // no range handling below ends up categorized as a counter.
            result.ValueCategory = ValueCategory.Counter;

            if (result is IntValueDescriptor intValueDescriptor)
            {
                // IntegerReadonly counters get 0 to 32767, the signed 16-bit maximum; any other
                // display type gets 0 to 65535, the unsigned 16-bit maximum.
                if (displayType == MenuEntryDisplayType.IntegerReadonly)
                {
                    intValueDescriptor.MinValue = 0;
                    intValueDescriptor.MaxValue = 32767;
                }
                else
                {
                    intValueDescriptor.MinValue = 0;
                    intValueDescriptor.MaxValue = 65535;
                }

                // Fixed counter 113 then has its upper bound lowered to 100, whichever range
                // applied before.
                if (isFixedIdCounter && 113 == rawParamId)
                {
                    intValueDescriptor.MaxValue = 100;
                }
            }
            else if (result is UnsignedIntValueDescriptor unsignedIntValueDescriptor)
            {
                // Same ranges and the same 113 override as for IntValueDescriptor.
                if (displayType == MenuEntryDisplayType.IntegerReadonly)
                {
                    unsignedIntValueDescriptor.MinValue = 0;
                    unsignedIntValueDescriptor.MaxValue = 32767;
                }
                else
                {
                    unsignedIntValueDescriptor.MinValue = 0;
                    unsignedIntValueDescriptor.MaxValue = 65535;
                }

                if (isFixedIdCounter && 113 == rawParamId)
                {
                    unsignedIntValueDescriptor.MaxValue = 100;
                }
            }
            else if (result is FloatValueDescriptor floatValueDescriptor)
            {
                // Float counters get 0 to 65535 regardless of display type.
                floatValueDescriptor.MinValue = 0;
                floatValueDescriptor.MaxValue = 65535;

                if (isFixedIdCounter && 113 == rawParamId)
                {
                    floatValueDescriptor.MaxValue = 100;
                }
            }
            else if (result is BooleanValueDescriptor booleanValueDescriptor)
            {
                // Boolean counters span the full false-to-true range.
                booleanValueDescriptor.MinValue = false;
                booleanValueDescriptor.MaxValue = true;
            }
            else
            {
                // Other descriptor types keep their limits; only this warning and the Counter
                // category are applied.
                _logger.Warn($"Cannot set max value for counter value of value descriptor type {result.GetType().Name}");
            }
        }

        /// <summary>
        /// Copies the entry's five configuration fields into one ConfigurationInfo without changing
        /// them.
        /// </summary>
        private static ConfigurationInfo GetConfigurationInfo(
            MenuListEntryReply menuListEntry)
        {
            return new ConfigurationInfo(
                menuListEntry.ConfigurationGroup,
                menuListEntry.ConfigurationCode,
                menuListEntry.OptionSet,
                menuListEntry.OptionAnd,
                menuListEntry.OptionClear);
        }

        /// <summary>
        /// Builds a read-only status descriptor for one heating circuit from string list 30 without
        /// any parameter metadata, so it has no minimum, maximum or default. Returns null and logs
        /// an error when that list has no texts.
        /// </summary>
        public IValueDescriptor? CreateHeatingCircuitStatusValueDescriptor(in ushort circuitNumber,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries)
        {
            // The id combines the circuit number with the HeatingCircuitOperationMode display
            // type.
            string valueId = UniqueIdUtil.ToUniqueId(circuitNumber, MenuEntryDisplayType.HeatingCircuitOperationMode);
            IValueDescriptorWritable? descriptor = CreateStaticStringSelectionParameterDescriptor(valueId,
                30, stringParameterTextEntries, out string additionalErrorInfo);
            if (descriptor == null)
            {
                _logger.Error($"Failed to create static heating circuit status value descriptor. Reason: {additionalErrorInfo}");
                return null;
            }

            // Status values get the Status category and no write permission; they do not pass
            // through ConvertToValueDescriptor, so nothing later replaces these settings.
            descriptor.ValueCategory = ValueCategory.Status;
            descriptor.WritePermission = Permission.None;
            // Fixed configuration info stands in for the fields a menu entry would otherwise
            // supply, since no menu entry is involved here.
            descriptor.ConfigurationInfo = GetAlwaysVisibleConfigurationInfo();
            return descriptor;
        }

        /// <summary>
        /// Same as the heating circuit version but for one boiler, using string list 31 and the
        /// ShowOperationalState display type that ConvertToValueDescriptor drops during menu
        /// conversion.
        /// </summary>
        public IValueDescriptor? CreateBoilerStatusValueDescriptor(in ushort boilerNumber,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries)
        {
            string valueId = UniqueIdUtil.ToUniqueId(boilerNumber, MenuEntryDisplayType.ShowOperationalState);
            IValueDescriptorWritable? descriptor = CreateStaticStringSelectionParameterDescriptor(valueId, 
                31, stringParameterTextEntries, out string additionalErrorInfo);
            if (descriptor == null)
            {
                _logger.Error($"Failed to create static boiler status value descriptor. Reason: {additionalErrorInfo}");
                return null;
            }

            descriptor.ValueCategory = ValueCategory.Status;
            descriptor.WritePermission = Permission.None;
            descriptor.ConfigurationInfo = GetAlwaysVisibleConfigurationInfo();
            return descriptor;
        }

        /// <summary>
        /// Fixed values: group byte 255 and zero for the four other fields; both status builders
        /// use it.
        /// </summary>
        internal static ConfigurationInfo GetAlwaysVisibleConfigurationInfo()
        {
            return new ConfigurationInfo(
                (byte) 255,
                0u,
                0u,
                0u,
                0u);
        }

        /// <summary>
        /// Read-only string without length limits. When returned through ConvertToValueDescriptor,
        /// its WritePermission and, unless skipped, its Overview category are set again there.
        /// </summary>
        private static IValueDescriptorWritable CreateStringValueDescriptor(string valueId)
        {
            StringValueDescriptor descriptor = new StringValueDescriptor(valueId)
            {
                IsOverridable = false,
                WritePermission = Permission.None,
                ValueCategory = ValueCategory.Overview,
            };

            return descriptor;
        }

        /// <summary>
        /// Leaves the category untouched for top-level config menus so the caller's default
        /// applies, and sets TitleAndMenu for submenus. Example: NextLevel 0 reports skip=false;
        /// NextLevel 12 reports skip=true with TitleAndMenu already set.
        /// </summary>
        private static IValueDescriptorWritable CreateConfigurationSelectionMenuValueDescriptor(string valueId,
            in MenuListEntryReply menuEntry, out bool skipDefaultValueCategoryAssignment)
        {
            IValueDescriptorWritable descriptor = new StringValueDescriptor(valueId)
            {
                IsOverridable = false,
            };

            if (menuEntry.NextLevel == 0)
            {
                /* This *is* a normal config menu, so ... */
                skipDefaultValueCategoryAssignment = false;
            }
            else
            {
                /* This is a config *sub*menu */
                descriptor.ValueCategory = ValueCategory.TitleAndMenu;
                skipDefaultValueCategoryAssignment = true;
            }

            return descriptor;
        }

        private static IValueDescriptorWritable? CreateOptionSelectionMenuValueDescriptor(string valueId,
            in MenuListEntryReply menuEntry)
        {
            // The entry is kept only when its NextLevel is in the array from
            // ConfigurationMenuDefinitions; it then becomes a Selection-category string, otherwise
            // null tells the caller to drop it unlogged.
            int[] ignoredDisplayLevels = ConfigurationMenuDefinitions.GetNotIgnoredNextLevelsForOptionMenus();
            
            if (ignoredDisplayLevels.Contains(menuEntry.NextLevel))
            {
                IValueDescriptorWritable descriptor = new StringValueDescriptor(valueId)
                {
                    IsOverridable = false,
                    ValueCategory = ValueCategory.Selection,
                };

                return descriptor;
            }

            return null; // skip this value
        }

        /// <summary>
        /// Options menus become Selection-category strings with no metadata lookup, so this builder
        /// cannot fail; the caller's default category assignment then replaces Selection.
        /// </summary>
        private static IValueDescriptorWritable CreateOptionsValueDescriptor(string valueId)
        {
            IValueDescriptorWritable descriptor = new StringValueDescriptor(valueId)
            {
                IsOverridable = false,
                ValueCategory = ValueCategory.Selection,
            };

            return descriptor;
        }

        /// <summary>
        /// Constant limits and default are scaled from the raw parameter values and rounded to int.
        /// Each limit with a reference id replaces the matching constant, giving four construction
        /// variants. Example: LimitMinValueId 0 with a nonzero LimitMaxValueId uses constMin and a
        /// referenced maximum.
        /// </summary>
        private static IValueDescriptorWritable CreateIntParameterValueDescriptor(string valueId,
            ParameterListEntryReply paramInfo, MenuEntryDisplayType displayType)
        {
            int constMin = GetConstMinValueInt32(paramInfo);
            int constMax = GetConstMaxValueInt32(paramInfo);
            int constDefault = GetConstDefaultValueInt32(paramInfo);

            (string? minRefId, string? maxRefId) = GetUniqueParameterReferenceIds(in paramInfo, in displayType);

            IValueDescriptorWritable result;
            if (minRefId != null && maxRefId != null)
            {
                result = IntValueDescriptor.CreateWithReferencedMinMaxValue(valueId, minRefId, maxRefId, constDefault);
            }
            else if (minRefId != null)
            {
                result = IntValueDescriptor.CreateWithReferencedMinValue(valueId, minRefId, constMax, constDefault);
            }
            else if (maxRefId != null)
            {
                result = IntValueDescriptor.CreateWithReferencedMaxValue(valueId, constMin, maxRefId, constDefault);
            }
            else
            {
                result = new IntValueDescriptor(valueId, constMin, constMax, constDefault);
            }

            result.IsOverridable = false;
            /* NOTE: WritePermission of base descriptor gets already configured according to `isReadonly` */
            result.UnitTextId = UniqueIdUtil.ToCommonType(paramInfo.Unit);
            return result;
        }

        private static (string? minRefId, string? maxRefId) GetUniqueParameterReferenceIds(
            in ParameterListEntryReply paramInfo, in MenuEntryDisplayType displayType)
        {
            // A limit id of 0 means the limit is constant. A nonzero id is turned into a unique id
            // with the referring entry's own display type, so the referenced value must exist
            // under that same display type.
            string? minRefId = null;
            if (paramInfo.LimitMinValueId != 0)
            {
                minRefId = UniqueIdUtil.ToUniqueId(paramInfo.LimitMinValueId, displayType);
            }

            string? maxRefId = null;
            if (paramInfo.LimitMaxValueId != 0)
            {
                maxRefId = UniqueIdUtil.ToUniqueId(paramInfo.LimitMaxValueId, displayType);
            }

            return (minRefId, maxRefId);
        }

        /// <summary>
        /// Current-value integers get no limits or default here; only unit and trend scale come
        /// from the current values list, and the counter step may set a range later.
        /// </summary>
        private IValueDescriptorWritable CreateIntValueDescriptor(string valueId,
            CurrentValuesListEntryReply currentValuesMeta)
        {
            IntValueDescriptor result = new IntValueDescriptor(valueId)
            {
                IsOverridable = false,
                UnitTextId = UniqueIdUtil.ToCommonType(currentValuesMeta.Unit),
                DefaultTrendlineConfig = ExtractDefaultTrendScaleInfo(currentValuesMeta),
            };

            /* no further specialization needed, prior! */
            return result;
        }

        /// <summary>
        /// Returns null when the parameter is missing, which the caller logs. The default comes
        /// straight from the raw DefaultValue, without the scaling the numeric builders apply.
        /// </summary>
        private static IValueDescriptorWritable? CreateBooleanParameterValueDescriptor(string valueId,
            IReadOnlyDictionary<ushort, ParameterListEntryReply> parameterValuesMeta, ushort rawParamId)
        {
            if (!parameterValuesMeta.TryGetValue(rawParamId, out ParameterListEntryReply paramInfo))
            {
                return null;
            }

            bool defaultValue = Convert.ToBoolean(paramInfo.DefaultValue);

            BooleanValueDescriptor result = new BooleanValueDescriptor(valueId, defaultValue)
            {
                IsOverridable = false
            };

            return result;
        }

        /// <summary>
        /// Overridable, with a fixed percentage unit text and no range set here.
        /// </summary>
        private static IValueDescriptorWritable CreateAnalogOutputValueDescriptor(string valueId)
        {
            AnalogOutputValueDescriptor result = new AnalogOutputValueDescriptor(valueId)
            {
                IsOverridable = true,
                UnitTextId = new TextId("reserved_unit_percentage")
            };

            return result;
        }

        /// <summary>
        /// Depends on the context flag, so the same entry yields a descriptor with one context and
        /// a logged failure with another.
        /// </summary>
        private IValueDescriptorWritable? CreateManualOperationValueDescriptor(string valueId)
        {
            if (!_context.IsDigitalManualOperationValuesSupported)
            {
                return null;
            }

            ManualOperationValueDescriptor result = new ManualOperationValueDescriptor(valueId)
            {
                IsOverridable = true
            };

            return result;
        }

        /// <summary>
        /// Digital inputs and outputs share this overridable descriptor, which has no limits.
        /// </summary>
        private static IValueDescriptorWritable CreateDigitalValueDescriptor(string valueId)
        {
            DigitalValueDescriptor result = new DigitalValueDescriptor(valueId)
            {
                IsOverridable = true
            };

            return result;
        }

        /// <summary>
        /// Scaled, rounded parameter limits are read as hour-minute numbers and stored as minute
        /// counts on PointOfTimeValue objects dated at the Unix epoch. Example: constMin 600 and
        /// constMax 2200 become 360 and 1320 minutes. Referenced limit ids replace the matching
        /// constant as in the int builder.
        /// </summary>
        private static IValueDescriptorWritable CreateTimeParameterDescriptor(string valueId,
            ParameterListEntryReply paramInfo, MenuEntryDisplayType displayType)
        {
            int constMin = GetConstMinValueInt32(paramInfo);
            int constMax = GetConstMaxValueInt32(paramInfo);
            int constDefault = GetConstDefaultValueInt32(paramInfo);

            PointOfTimeValue minValue = new PointOfTimeValue(valueId, DateTime.UnixEpoch, DecodeTimeParameterLimitAndDefaultValue(constMin), false);
            PointOfTimeValue maxValue = new PointOfTimeValue(valueId, DateTime.UnixEpoch, DecodeTimeParameterLimitAndDefaultValue(constMax), false);
            PointOfTimeValue defaultValue = new PointOfTimeValue(valueId, DateTime.UnixEpoch, DecodeTimeParameterLimitAndDefaultValue(constDefault), false);

            (string? minRefId, string? maxRefId) = GetUniqueParameterReferenceIds(in paramInfo, in displayType);

            IValueDescriptorWritable result;
            if (minRefId != null && maxRefId != null)
            {
                result = PointOfTimeValueDescriptor.CreateWithReferencedMinMaxValue(valueId, minRefId, maxRefId, defaultValue);
            }
            else if (minRefId != null)
            {
                result = PointOfTimeValueDescriptor.CreateWithReferencedMinValue(valueId, minRefId, maxValue, defaultValue);
            }
            else if (maxRefId != null)
            {
                result = PointOfTimeValueDescriptor.CreateWithReferencedMaxValue(valueId, minValue, maxRefId, defaultValue);
            }
            else
            {
                result = new PointOfTimeValueDescriptor(valueId, minValue, maxValue, defaultValue);
            }

            result.IsOverridable = false;
            return result;
        }

        /// <summary>
        /// Splits by integer division: 1430 gives 14 hours and 30 minutes, so 870. The minute part
        /// is not limited, so 175 gives 60 + 75 = 135, and -130 gives -60 - 30 = -90 because C#
        /// division truncates toward zero.
        /// </summary>
        private static int DecodeTimeParameterLimitAndDefaultValue(int encoded)
        {
            int hours = encoded / 100;
            int minutes = encoded % 100;
            return hours * 60 + minutes;
        }

        private static IValueDescriptorWritable? CreateTimeScheduleParameterDescriptor(string valueId, MenuListEntryReply menuEntry,
            ref string additionalErrorInfo)
        {
            short nextLevel = menuEntry.NextLevel;
            short currentLevel = menuEntry.CurrentLevel;

            // The start id comes from the current and next menu levels; -1 marks an unknown
            // combination and fails with both levels in the error text.
            short resultingId = HeatingTimesDefinitions.Ltc3200.GetHeatingTimesStartId(currentLevel, nextLevel);
            if (resultingId == -1)
            {
                additionalErrorInfo = $"Could not fetch the window start ID for heating time entry. Current level: {currentLevel}; Next level: {nextLevel}";
                return null;
            }

            /* Gather all TimeScheduleWindow ids which belong to this time schedule/heating times group/day */
            List<TimeScheduleWindow> timeScheduleWindows = new List<TimeScheduleWindow>(capacity: 7);
            // Seven consecutive ids from the start id, one per weekday. Example: start 200 gives
            // window ids 200 to 206, with i = 0 mapped to Monday (1) and i = 6 to Sunday (7 % 7 =
            // 0).
            for (int i = 0; i < 7; ++i)
            {
                /* Parameter ID (w/o any WRITE PARAMETER header) which is required to access this window. */
                string windowUniqueId = UniqueIdUtil.ToUniqueId(Convert.ToUInt16(resultingId++),
                    MenuEntryDisplayType.TimeScheduleWindowReserved);

                /* WARNING: Heating times legacy menu starts with week day Monday; but the enum starts with Sunday! */
                DayOfWeek dayOfWeek = (DayOfWeek) ((i + 1) % 7);
                timeScheduleWindows.Add(new TimeScheduleWindow(dayOfWeek, windowUniqueId));
            }

            IReadOnlyList<TimeScheduleWindow> timeScheduleWindowsReadOnly = timeScheduleWindows;
            // The descriptor holds only the weekday-to-window-id mapping; it carries no time
            // values itself.
            TimeScheduleValueDescriptorLegacy result = new TimeScheduleValueDescriptorLegacy(valueId, timeScheduleWindowsReadOnly)
            {
                IsOverridable = false
            };

            return result;
        }

        /// <summary>
        /// Looks up the parameter entry first, then the texts of the given list; either one missing
        /// returns null with isReadonly true and the reason in additionalErrorInfo. On success
        /// isReadonly is false unless both limits are constants and constMin is not below constMax.
        /// </summary>
        private static IValueDescriptorWritable? CreateStringSelectionParameterDescriptor(string valueId,
            int stringListId, IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries,
            IReadOnlyDictionary<ushort, ParameterListEntryReply> parameterValuesMeta, ushort rawParamId,
            MenuEntryDisplayType displayType, out bool isReadonly, out string additionalErrorInfo)
        {
            if (!parameterValuesMeta.TryGetValue(rawParamId, out ParameterListEntryReply paramInfo))
            {
                additionalErrorInfo = "Matching parameter list entry was not found.";
                isReadonly = true;
                return null;
            }

            // Each text entry of the list becomes an option keyed by its ValueId; two entries with
            // the same ValueId in one list make ToDictionary throw ArgumentException. The option's
            // text id is built from list id and value id, not taken from the entry's text.
            Dictionary<int, StringSelectionOption> stringSelectionOptions = stringParameterTextEntries
                .Where(x => x.ListId == stringListId)
                .Select(x => x.ValueId)
                .ToDictionary(x => (int) x, x =>
                {
                    TextId textId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, stringListId, x);
                    return new StringSelectionOption(x, textId);
                });

            if (stringSelectionOptions.IsEmpty())
            {
                additionalErrorInfo = $"Did not find any string selection options. ListID={stringListId}";
                isReadonly = true;
                return null;
            }

            // Cleared only once both lookups succeed, so every return path assigns both out
            // values.
            additionalErrorInfo = string.Empty;

            int constMin = GetConstMinValueInt32(paramInfo);
            int constMax = GetConstMaxValueInt32(paramInfo);
            int constDefault = GetConstDefaultValueInt32(paramInfo);
            isReadonly = false;

            (string? minRefId, string? maxRefId) = GetUniqueParameterReferenceIds(in paramInfo, in displayType);

            IValueDescriptorWritable result;
            if (minRefId != null && maxRefId != null)
            {
                result = StringSelectionValueDescriptor.CreateWithReferencedMinMaxValue(valueId, stringSelectionOptions,
                    minRefId, maxRefId, constDefault);
            }
            else if (minRefId != null)
            {
                result = StringSelectionValueDescriptor.CreateWithReferencedMinValue(valueId, stringSelectionOptions,
                    minRefId, constMax, constDefault);
            }
            else if (maxRefId != null)
            {
                result = StringSelectionValueDescriptor.CreateWithReferencedMaxValue(valueId, stringSelectionOptions,
                    constMin, maxRefId, constDefault);
            }
            else
            {
                result = new StringSelectionValueDescriptor(valueId, stringSelectionOptions, constMin, constMax,
                    constDefault);
                // Only the all-constant branch can switch to read-only. Example: constMin 3 and
                // constMax 3 leave a single choice, so the value becomes read-only; with a
                // referenced limit the range is not known here, so it stays writable.
                if (constMin >= constMax)
                {
                    /* This basically makes the descriptor a static one. */
                    isReadonly = true;
                }
            }

            result.IsOverridable = false;
            /* NOTE: WritePermission of base descriptor gets already configured according to `isReadonly` */
            return result;
        }

        /// <summary>
        /// Like the single-list builder but with two option dictionaries; it reports no read-only
        /// state, so ConvertToValueDescriptor decides write access.
        /// </summary>
        private static IValueDescriptorWritable? CreateDoubleStringSelectionParameterDescriptor(string valueId,
            int firstStringListId, int secondStringListId, 
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries,
            IReadOnlyDictionary<ushort, ParameterListEntryReply> parameterValuesMeta, ushort rawParamId,
            MenuEntryDisplayType displayType, out string additionalErrorInfo)
        {
            if (!parameterValuesMeta.TryGetValue(rawParamId, out ParameterListEntryReply paramInfo))
            {
                additionalErrorInfo = "Matching parameter list entry was not found.";
                return null;
            }

            IEnumerable<StringParameterTextsListEntryReply> firstStringSelectionTexts = 
                stringParameterTextEntries.Where(x => x.ListId == firstStringListId);
            IEnumerable<StringParameterTextsListEntryReply> secondStringSelectionTexts = 
                stringParameterTextEntries.Where(x => x.ListId == secondStringListId);

            // Both dictionaries are built before either emptiness check, so a duplicate ValueId in
            // either list throws even when the other list is empty.
            Dictionary<int, StringSelectionOption> firstStringSelectionOptions = firstStringSelectionTexts
                .Select(x => x.ValueId)
                .ToDictionary(x => (int) x, x =>
                {
                    TextId textId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, firstStringListId, x);
                    return new StringSelectionOption(x, textId);
                });
            
            Dictionary<int, StringSelectionOption> secondStringSelectionOptions = secondStringSelectionTexts
                .Select(x => x.ValueId)
                .ToDictionary(x => (int) x, x =>
                {
                    TextId textId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, secondStringListId,
                        x);
                    return new StringSelectionOption(x, textId);
                });

            // The first list is checked before the second, so when both are empty the error names
            // the first.
            if (firstStringSelectionOptions.IsEmpty())
            {
                additionalErrorInfo = $"Did not find any string selection options for the first string list (double string selection). ListID={firstStringListId}";
                return null;
            }
            if (secondStringSelectionOptions.IsEmpty())
            {
                additionalErrorInfo = $"Did not find any string selection options for the second string list (double string selection). ListID={secondStringListId}";
                return null;
            }

            additionalErrorInfo = string.Empty;

            int constMin = GetConstMinValueInt32(paramInfo);
            int constMax = GetConstMaxValueInt32(paramInfo);
            int constDefault = GetConstDefaultValueInt32(paramInfo);

            (string? minRefId, string? maxRefId) = GetUniqueParameterReferenceIds(in paramInfo, in displayType);

            IValueDescriptorWritable result;
            if (minRefId != null && maxRefId != null)
            {
                result = DoubleStringSelectionValueDescriptor.CreateWithReferencedMinMaxValue(valueId,
                    firstStringSelectionOptions, secondStringSelectionOptions,
                    minRefId, maxRefId, constDefault);
            }
            else if (minRefId != null)
            {
                result = DoubleStringSelectionValueDescriptor.CreateWithReferencedMinValue(valueId,
                    firstStringSelectionOptions, secondStringSelectionOptions,
                    minRefId, constMax, constDefault);
            }
            else if (maxRefId != null)
            {
                result = DoubleStringSelectionValueDescriptor.CreateWithReferencedMaxValue(valueId,
                    firstStringSelectionOptions, secondStringSelectionOptions,
                    constMin, maxRefId, constDefault);
            }
            else
            {
                result = new DoubleStringSelectionValueDescriptor(valueId,
                    firstStringSelectionOptions, secondStringSelectionOptions,
                    constMin, constMax, constDefault);
            }

            result.IsOverridable = false;

            return result;
        }

        /// <summary>
        /// Options only, with no parameter lookup and no limits; the two status builders use it and
        /// then remove write permission.
        /// </summary>
        private static IValueDescriptorWritable? CreateStaticStringSelectionParameterDescriptor(string valueId, int stringListId,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries, out string additionalErrorInfo)
        {
            Dictionary<int, StringSelectionOption> stringSelectionOptions = stringParameterTextEntries
                .Where(x => x.ListId == stringListId)
                .Select(x => x.ValueId)
                .ToDictionary(x => (int) x, x =>
                {
                    TextId textId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, stringListId, x);
                    return new StringSelectionOption(x, textId);
                });

            if (stringSelectionOptions.IsEmpty())
            {
                additionalErrorInfo = $"Did not find any string selection options. ListID={stringListId}";
                return null;
            }

            additionalErrorInfo = string.Empty;

            StringSelectionValueDescriptor result = new StringSelectionValueDescriptor(valueId, stringSelectionOptions)
            {
                IsOverridable = false
            };

            return result;
        }

        /// <summary>
        /// Writable only because its caller sets isReadonly to false.
        /// </summary>
        private static IValueDescriptorWritable CreateFreeTextStringParameterDescriptor(string valueId)
        {
            StringValueDescriptor result = new StringValueDescriptor(valueId, 0, MAX_TEXT_VALUE_LENGTH)
            {
                IsOverridable = false
            };

            /* Min length = 0; Max length=250 */
            return result;
        }

        /// <summary>
        /// Uses the current values entry only for the trend configuration, but a missing entry
        /// still fails so the value is not built without it.
        /// </summary>
        private IValueDescriptorWritable? CreateStringSelectionValueDescriptor(
            string valueId, 
            int stringListId,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTextEntries,
            IReadOnlyDictionary<ushort, CurrentValuesListEntryReply> currentValuesMeta,
            ushort rawValueId,
            out string additionalErrorInfo)
        {
            if (!currentValuesMeta.TryGetValue(rawValueId, out CurrentValuesListEntryReply valueInfo))
            {
                additionalErrorInfo = "Matching current values list entry was not found.";
                return null;
            }

            Dictionary<int, StringSelectionOption> stringSelectionOptions = stringParameterTextEntries
                .Where(x => x.ListId == stringListId)
                .Select(x => x.ValueId)
                .ToDictionary(x => (int) x, x =>
                {
                    TextId textId = UniqueIdUtil.GetTextId(UniqueIdUtil.TextType.StringParameterText, stringListId, x);
                    return new StringSelectionOption(x, textId);
                });

            if (stringSelectionOptions.IsEmpty())
            {
                additionalErrorInfo = $"Did not find any string selection options. ListID={stringListId}";
                return null;
            }

            additionalErrorInfo = string.Empty;

            StringSelectionValueDescriptor result = new StringSelectionValueDescriptor(valueId, stringSelectionOptions)
            {
                WritePermission = Permission.None,
                IsOverridable = false,
                DefaultTrendlineConfig = ExtractDefaultTrendScaleInfo(valueInfo),
            };

            return result;
        }

        /// <summary>
        /// Fails when the parameter is missing or the display type is neither pump nor sensor
        /// configuration. On success, limits and default are decoded from scaled, rounded integers
        /// into module configuration values with empty ids and the default timestamp, since they
        /// only serve as bounds.
        /// </summary>
        private static IValueDescriptorWritable? CreateModuleConfigurationParameterDescriptor(string valueId,
            IReadOnlyDictionary<ushort, ParameterListEntryReply> parameterValuesMeta, ushort rawParamId,
            MenuEntryDisplayType displayType, out string additionalErrorInfo)
        {
            if (!parameterValuesMeta.TryGetValue(rawParamId, out ParameterListEntryReply paramInfo))
            {
                additionalErrorInfo = "Matching parameter list entry was not found.";
                return null;
            }

            if (!TryGetModuleConfigurationType(displayType, out ModuleConfigurationType configurationType))
            {
                additionalErrorInfo = $"Cannot create a module configuration value descriptor for menu type {(byte) displayType}";
                return null;
            }

            int constMin = GetConstMinValueInt32(paramInfo);
            int constMax = GetConstMaxValueInt32(paramInfo);
            int constDefault = GetConstDefaultValueInt32(paramInfo);

            ModuleConfigurationValue minValue = ModuleConfigurationValue.FromIntegerLegacy(
                string.Empty, constMin, configurationType, IValue.TIME_STAMP_DEFAULT, isEditable: true);

            // Only the minimum gets this adjustment. Example: port 0 becomes port 1 while module
            // and configuration type are kept; a port above 0 stays as it is.
            if (minValue.Value.IsSpecialCasePumpHkp0() || minValue.Value.IsSpecialCasePump1())
            {
                /* WARNING: Convert a curious special case HKP 0/Pumpe 1 into a valid (but unselectable) HKP 1/Pumpe 1 */
                ModulePortConfiguration retainedConfig = minValue.Value;
                ModulePortConfiguration newConfig = new ModulePortConfiguration(retainedConfig.Module,
                    retainedConfig.Port <= 0
                        ? 1
                        : retainedConfig.Port,
                    retainedConfig.ConfigType);
                // A new value replaces the old one, keeping its id, timestamp and editability.
                minValue = new ModuleConfigurationValue(minValue.Id, minValue.Timestamp, newConfig, minValue.IsEditable);
            }

            ModuleConfigurationValue maxValue = ModuleConfigurationValue.FromIntegerLegacy(
                string.Empty, constMax, configurationType, IValue.TIME_STAMP_DEFAULT, isEditable: true);
            ModuleConfigurationValue defaultValue = ModuleConfigurationValue.FromIntegerLegacy(
                string.Empty, constDefault, configurationType, IValue.TIME_STAMP_DEFAULT, isEditable: true);

            (string? minRefId, string? maxRefId) = GetUniqueParameterReferenceIds(in paramInfo, in displayType);
            
            IValueDescriptorWritable result;
            // Unlike the other builders, plain constructors take the referenced ids directly here.
            if (minRefId != null && maxRefId != null)
            {
                result = new ModuleConfigurationValueDescriptor(valueId, configurationType,
                    minRefId, maxRefId, defaultValue);
            }
            else if (minRefId != null)
            {
                result = new ModuleConfigurationValueDescriptor(valueId, configurationType,
                    minRefId, maxValue, defaultValue);
            }
            else if (maxRefId != null)
            {
                result = new ModuleConfigurationValueDescriptor(valueId, configurationType,
                    minValue, maxRefId, defaultValue);
            }
            else
            {
                result = new ModuleConfigurationValueDescriptor(valueId, configurationType,
                    minValue, maxValue, defaultValue);
            }

            result.IsOverridable = false;
            additionalErrorInfo = string.Empty;
            return result;
        }

        /// <summary>
        /// Maps the two configuration display types and reports false with Unknown for everything
        /// else.
        /// </summary>
        private static bool TryGetModuleConfigurationType(MenuEntryDisplayType displayType,
            out ModuleConfigurationType configurationType)
        {
            if (displayType == MenuEntryDisplayType.PumpConfigurationMenu)
            {
                configurationType = ModuleConfigurationType.Pump;
                return true;
            }

            if (displayType == MenuEntryDisplayType.SensorConfigurationMenu)
            {
                configurationType = ModuleConfigurationType.Sensor;
                return true;
            }

            configurationType = ModuleConfigurationType.Unknown;
            return false;
        }

        /// <summary>
        /// Decimal places from the current values entry fix the float precision; no limits are set
        /// here.
        /// </summary>
        private IValueDescriptorWritable CreateFloatValueDescriptor(string valueId,
            CurrentValuesListEntryReply currentValuesMeta)
        {
            FloatValueDescriptor result = new FloatValueDescriptor(valueId, currentValuesMeta.DecimalPlaces)
            {
                IsOverridable = false,
                UnitTextId = UniqueIdUtil.ToCommonType(currentValuesMeta.Unit),
                DefaultTrendlineConfig = ExtractDefaultTrendScaleInfo(currentValuesMeta),
            };

            /* no further specialization needed, prior! */
            return result;
        }

        /// <summary>
        /// Same reference handling as the int builder, but limits and default stay unrounded
        /// doubles and keep the parameter's decimal places.
        /// </summary>
        private static IValueDescriptorWritable CreateFloatParameterValueDescriptor(string valueId,
            ParameterListEntryReply paramInfo, MenuEntryDisplayType displayType)
        {
            double constMin = GetConstMinValue(paramInfo);
            double constMax = GetConstMaxValue(paramInfo);
            double constDefault = GetConstDefaultValue(paramInfo);

            (string? minRefId, string? maxRefId) = GetUniqueParameterReferenceIds(in paramInfo, in displayType);
            
            IValueDescriptorWritable result;
            if (minRefId != null && maxRefId != null)
            {
                result = FloatValueDescriptor.CreateWithReferencedMinMaxValue(valueId, paramInfo.DecimalPlaces,
                    minRefId, maxRefId, constDefault);
            }
            else if (minRefId != null)
            {
                result = FloatValueDescriptor.CreateWithReferencedMinValue(valueId, paramInfo.DecimalPlaces,
                    minRefId, constMax, constDefault);
            }
            else if (maxRefId != null)
            {
                result = FloatValueDescriptor.CreateWithReferencedMaxValue(valueId, paramInfo.DecimalPlaces,
                    constMin, maxRefId, constDefault);
            }
            else
            {
                result = new FloatValueDescriptor(valueId, paramInfo.DecimalPlaces, constMin, constMax, constDefault);
            }

            result.IsOverridable = false;
            result.UnitTextId = UniqueIdUtil.ToCommonType(paramInfo.Unit);
            return result;
        }

        /// <summary>
        /// Returns null when no scale is available or it is zero or negative. Example: a scale of
        /// 80 gives TrendlineConfig(80, 0.0, 0.0, 1.0); a scale of -5 logs a warning and returns
        /// null.
        /// </summary>
        private TrendlineConfig? ExtractDefaultTrendScaleInfo(CurrentValuesListEntryReply currentValuesMeta)
        {
            double? visuScale = RawValueScalingUtil.GetDefaultTrendScaleValueAt100Percent(currentValuesMeta);
            if (!visuScale.HasValue)
            {
                return null;
            }

            double preScaleValue = visuScale.Value;

            if (preScaleValue <= 0)
            {
                /* NOTE: Do not use this value when it is below or equal zero to avoid exceptions and weird behaviour. */
                _logger.Warn($"Received a default trend scaling information (visu-scale) of {preScaleValue}; Ignoring that value.");
                return null;
            }

            return new TrendlineConfig(preScaleValue, 0.0, 0.0, 1.0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void LogValueDescriptorError(MenuListEntryReply menuEntry, string additionalInfo,
            bool asError = true)
        {
            // Gathers caption, display type in hex and decimal, parameter id, levels, list index
            // and the extra info into one multi-line message; asError chooses Error over Warn.
            string message = "Failed to create value descriptor for menu entry:\n" +
                             $"Caption='{menuEntry.Caption}'; " +
                             $"\nDisplayType={StringUtils.ToHexString((byte) menuEntry.DisplayType)} ({(byte)menuEntry.DisplayType}); " +
                             $"\nParameterID={menuEntry.ParamId};" +
                             $"\nLevel={menuEntry.CurrentLevel};" +
                             $"\nNextLevel={menuEntry.NextLevel};" +
                             $"\nListIndex={menuEntry.ListIndex};" +
                             $"\nAdditional Info: {additionalInfo}";

            if (asError)
            {
                _logger.Error(message);
                return;
            }

            _logger.Warn(message);
        }

        /// <summary>
        /// Runs over completed components. A null list does nothing, and only DynamicMenu, ListMenu
        /// and ListMenuWithClock components get their values' captions qualified.
        /// </summary>
        public static void UpdateFullQualifiedCaptionTextIds(IReadOnlyList<Component>? components)
        {
            if (components == null)
            {
                return;
            }

            foreach (Component component in components)
            {
                ComponentType componentType = component.Type;
                
                if (componentType == ComponentType.DynamicMenu ||
                    componentType == ComponentType.ListMenu ||
                    componentType == ComponentType.ListMenuWithClock)
                {
                    UpdateFullQualifiedCaptionTextIdForComponent(component);
                }
            }
        }

        private static void UpdateFullQualifiedCaptionTextIdForComponent(Component component)
        {
            ITextId componentTextId = component.CaptionTextId;
            // Each value gets a CompositeTextId made of the component caption, this ':' constant
            // and the value's own caption.
            ITextId separatorTextId = new ConstantTextId(":", false, true);

            component.Values.Traverse((valueDesc, _) =>
            {
                // Traverse also visits the component itself; without this check the component
                // would get a caption made of its own caption twice.
                if (valueDesc == component)
                {
                    // skip the component itself
                    return;
                }

                // The cast throws InvalidCastException for a descriptor that does not implement
                // IValueDescriptorWritable. A descriptor reachable from several qualifying
                // components keeps the caption from the last one processed.
                CompositeTextId fullTextId = new CompositeTextId(componentTextId, separatorTextId, valueDesc.CaptionTextId);
                // NOTE: This only works as both instances (component && value descriptor) are the same instance *per configuration*
                ((IValueDescriptorWritable) valueDesc).FullQualifiedCaptionTextId = fullTextId;
            });
        }

        /// <summary>
        /// RawValueScalingUtil turns the raw field into a real number using the parameter's scale
        /// and decimal places; the ValueType tells it which of the three raw fields it is
        /// converting.
        /// </summary>
        private static double GetConstMinValue(ParameterListEntryReply paramInfo)
        {
            RawValueScalingUtil.ValueType valueType = RawValueScalingUtil.ValueType.Minimum;
            return RawValueScalingUtil.ConvertFromRawValue(paramInfo.MinValue, paramInfo.Scale,
                paramInfo.DecimalPlaces, valueType);
        }

        private static double GetConstMaxValue(ParameterListEntryReply paramInfo)
        {
            RawValueScalingUtil.ValueType valueType = RawValueScalingUtil.ValueType.Maximum;
            return RawValueScalingUtil.ConvertFromRawValue(paramInfo.MaxValue, paramInfo.Scale,
                paramInfo.DecimalPlaces, valueType);
        }

        private static double GetConstDefaultValue(ParameterListEntryReply paramInfo)
        {
            RawValueScalingUtil.ValueType valueType = RawValueScalingUtil.ValueType.DefaultValue;
            return RawValueScalingUtil.ConvertFromRawValue(paramInfo.DefaultValue, paramInfo.Scale,
                paramInfo.DecimalPlaces, valueType);
        }

        /* WARNING: This is a hack. Legacy code assumes int to be the base type of CreateValueDescriptors(). */
        private static int GetConstMinValueInt32(ParameterListEntryReply paramInfo)
        {
            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 becomes 2
            // and 3.5 becomes 4, and it throws OverflowException outside the Int32 range.
            return Convert.ToInt32(GetConstMinValue(paramInfo));
        }

        private static int GetConstMaxValueInt32(ParameterListEntryReply paramInfo)
        {
            return Convert.ToInt32(GetConstMaxValue(paramInfo));
        }

        private static int GetConstDefaultValueInt32(ParameterListEntryReply paramInfo)
        {
            return Convert.ToInt32(GetConstDefaultValue(paramInfo));
        }
    }
}
