/*
 * Turns legacy menu entries into decimal string IDs and back, sorts display types into value
 * categories, and builds prefixed text IDs. ToUniqueId packs a 16-bit entry number into the upper
 * half of a uint and the display type's byte into the lower half; FromUniqueId and
 * TryGetFromUniqueId split that number apart again. GetUniqueId decides which entry number goes
 * into the ID, and the string overload of GetCategory decodes an ID before it categorises it.
 * GetTextId joins a type-specific prefix with numeric identifiers, and ToCommonType uses it for
 * numeric units.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Legacy.ProtocolImpl;
using Org.BouncyCastle.Security;

namespace Communication.Legacy.Util
{
    internal static class UniqueIdUtil
    {
        /// <summary>
        /// The entry number sits in bits 16–31 of the packed ID, and the display type sits in the
        /// bits below.
        /// </summary>
        private const int SHIFT = 16;
        /// <summary>
        /// Keeps the low 16 bits when decoding, though only the low byte of that half is read as
        /// the display type.
        /// </summary>
        private const int MASK = 0xFFFF;
        private const string TEXT_ID_PREFIX_CAPTION = "capt_";
        private const string TEXT_ID_PREFIX_INFO = "info_";
        private const string TEXT_ID_PREFIX_UNIT = "unit_";
        private const string TEXT_ID_PARAMETER_TEXT = "param_";
        
        /// <summary>
        /// A byte unit becomes a unit text ID, so 5 gives "unit_5". A string unit is wrapped as a
        /// constant text ID. If the variant holds neither, the result is null.
        /// </summary>
        public static ITextId? ToCommonType(Variant<byte, string> legacyUnit)
        {
            if (legacyUnit.TryGet(out byte unitId))
            {
                return GetTextId(TextType.UnitText, unitId);
            }
            if(legacyUnit.TryGet(out string staticUnit))
            {
                return new ConstantTextId(staticUnit, true, true);
            }

            return null;
        }
        
        public static string GetUniqueId(MenuListEntryReply entry)
        {
            // Selection-category entries and TimeScheduleReserved are keyed by their list index,
            // and all other entries by their parameter ID. The number decoded from the ID means
            // one or the other depending on the type stored beside it.
            if (GetCategory(entry.DisplayType) == ValueCategory.Selection ||
                entry.DisplayType == MenuEntryDisplayType.TimeScheduleReserved)
            {
                return ToUniqueId(entry.ListIndex, entry.DisplayType);
            }

            return ToUniqueId(entry.ParamId, entry.DisplayType);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToUniqueId(ushort originalId, MenuEntryDisplayType type)
        {
            // Widening to uint before shifting keeps the ID's high bits. Casting the type to byte
            // keeps only its low 8 bits. For example, ID 3 and type byte 7 give 3 << 16 = 196608,
            // and 196608 | 7 = 196615, which becomes "196615". The largest result, 0xFFFF00FF,
            // still fits in a uint.
            return ((((uint) originalId) << SHIFT) | ((byte) type)).ToString(CultureInfo.InvariantCulture);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ushort FromUniqueId(string uniqueId, out MenuEntryDisplayType type)
        {
            uint idAsInt;
            // NumberStyles.None allows plain digits only, so signs, whitespace and group
            // separators all fail, as does any value above uint.MaxValue. On failure this method
            // throws instead of returning a flag.
            if (!uint.TryParse(uniqueId, NumberStyles.None, CultureInfo.InvariantCulture, out idAsInt))
            {
                throw new InvalidKeyException($"Invalid ID '{uniqueId}' used within legacy API!");
            }

            // Decoding "196615" gives 196615 >> 16 = 3 for the ID.
            ushort idPart1 = (ushort) ((idAsInt >> SHIFT));
            // For "196615" the low part is 196615 & 0xFFFF = 7.
            ushort idPart2 = (ushort) (idAsInt & MASK);

            // Bits 8–15 of the low half are dropped here, so a number not made by ToUniqueId can
            // decode without error to a type its low byte happens to match.
            type = (MenuEntryDisplayType) ((byte) idPart2);

            return idPart1;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetFromUniqueId(string uniqueId, out MenuEntryDisplayType type, out ushort originalId)
        {
            // A non-throwing form of FromUniqueId. A null, blank or unparsable string reports
            // failure with Unknown and 0 instead of raising an exception.
            if (string.IsNullOrWhiteSpace(uniqueId) || !uint.TryParse(uniqueId, NumberStyles.None, CultureInfo.InvariantCulture, out uint idAsInt))
            {
                type = MenuEntryDisplayType.Unknown;
                originalId = 0;
                return false;
            }

            originalId = (ushort) ((idAsInt >> SHIFT));
            ushort idPart2 = (ushort) (idAsInt & MASK);

            type = (MenuEntryDisplayType) ((byte) idPart2);
            return true;
        }
        
        /// <summary>
        /// Maps each display type to the category that decides how its value is handled. It also
        /// steers GetUniqueId, because any type that lands in Selection, including every unlisted
        /// one, is keyed by list index.
        /// </summary>
        public static ValueCategory GetCategory(MenuEntryDisplayType displayType)
        {
            switch (displayType)
            {
                case MenuEntryDisplayType.IntegerParameter:
                case MenuEntryDisplayType.BooleanParameter:
                case MenuEntryDisplayType.StringParameterSecondaryBoiler:
                case MenuEntryDisplayType.TimeParameter:
                case MenuEntryDisplayType.WeekdayParameter:
                case MenuEntryDisplayType.SwitchingTimesWeekdayParameter:
                case MenuEntryDisplayType.StringSelectionOperationMode:
                case MenuEntryDisplayType.SelectionMenuControlDevices:
                case MenuEntryDisplayType.PumpConfigurationMenu:
                case MenuEntryDisplayType.SelectionMaterial:
                case MenuEntryDisplayType.SelectionIgnitionMode:
                case MenuEntryDisplayType.AssignHeatingCircuitToADisplay:
                case MenuEntryDisplayType.AssignDhwTankToADisplay:
                case MenuEntryDisplayType.BoilerSelection:
                case MenuEntryDisplayType.BoilerSelectionP4:
                case MenuEntryDisplayType.PumpControllerMode:
                case MenuEntryDisplayType.StringListSelectionParameter:
                case MenuEntryDisplayType.SensorConfigurationMenu:
                    return ValueCategory.Parameter;
                case MenuEntryDisplayType.IntegerReadonly:
                case MenuEntryDisplayType.StringReadonly:
                case MenuEntryDisplayType.StringReadonlyRemoteAdjuster:
                case MenuEntryDisplayType.IntegerUnsignedReadonly:
                case MenuEntryDisplayType.StringListSelectionReadonly:
                    return ValueCategory.CurrentValue;
                case MenuEntryDisplayType.ManualOperationBinaryOutput:
                    return ValueCategory.DigitalManualOperation;
                case MenuEntryDisplayType.BinaryInputManipulatable:
                    return ValueCategory.DigitalInput;
                case MenuEntryDisplayType.BinaryOutputManipulatable:
                    return ValueCategory.DigitalOutput;
                case MenuEntryDisplayType.AnalogOutputManipulatable:
                case MenuEntryDisplayType.TwoValuesEntry:
                    return ValueCategory.AnalogOutput;
                case MenuEntryDisplayType.SelectionMenu:
                case MenuEntryDisplayType.SelectionMenu2:
                case MenuEntryDisplayType.SelectionMenu3:
                case MenuEntryDisplayType.SelectionMenuBoiler2:
                case MenuEntryDisplayType.SelectionMenuBoiler2OperationMode:
                case MenuEntryDisplayType.SelectionMenuOptions:
                case MenuEntryDisplayType.AssignDisplay:
                case MenuEntryDisplayType.AssignDisplaySelection:
                    return ValueCategory.Selection;

                case MenuEntryDisplayType.ShowOperationalState:
                case MenuEntryDisplayType.HeatingCircuitOperationMode:
                    return ValueCategory.OperationMode;
                
                case MenuEntryDisplayType.ConfigurationMenu:
                case MenuEntryDisplayType.OptionsMenu:
                case MenuEntryDisplayType.OptionsMenuIfNoConfiguration:
                case MenuEntryDisplayType.MenuSelectionSmallText:
                    return ValueCategory.SubMenu;
                 
                case MenuEntryDisplayType.CurrentDateReadonly:
                case MenuEntryDisplayType.CurrentTimeReadonly:
                case MenuEntryDisplayType.SetDate:
                case MenuEntryDisplayType.SetTime:
                case MenuEntryDisplayType.SetLoginCode:
                case MenuEntryDisplayType.CurrentErrorList:
                case MenuEntryDisplayType.FactoryReset:
                case MenuEntryDisplayType.SoftwareVersion:
                case MenuEntryDisplayType.ManualOperationMenu:
                case MenuEntryDisplayType.ManualOperationForwardBackwards:
                case MenuEntryDisplayType.WeekProgram:
                case MenuEntryDisplayType.LanguageSelection:
                case MenuEntryDisplayType.ShowErrorBuffer:
                case MenuEntryDisplayType.DeleteErrorBuffer:
                case MenuEntryDisplayType.MenuListJump:
                case MenuEntryDisplayType.LoadHeatingTimesDefaultProgram:
                case MenuEntryDisplayType.SwitchingTimesParameter:
                case MenuEntryDisplayType.SchemaImageTwoIntegerParams:
                case MenuEntryDisplayType.HydraulicSelection:
                case MenuEntryDisplayType.DefaultSchemaParameterConfiguration:
                case MenuEntryDisplayType.DefaultSchemaParameterPositionSelection:
                case MenuEntryDisplayType.ReadOnlyBusValues:
                case MenuEntryDisplayType.ErrorInformation:
                case MenuEntryDisplayType.ShowCurrentSwitchingTimes:
                case MenuEntryDisplayType.ConfigureDateAndTime:
                case MenuEntryDisplayType.DemoSoftwareSelection:
                case MenuEntryDisplayType.SelectionPartialLoadChimneySweeper:
                    // These types, like the selection menus above, count as Selection and so get
                    // IDs built from their list index.
                    return ValueCategory.Selection;
                default:
                    // Any unlisted type whose raw byte is 222 or 223 is HeatingTimes. Every other
                    // unlisted value falls back to Selection.
                    return (byte) displayType is 222 or 223 ? ValueCategory.HeatingTimes : ValueCategory.Selection;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ValueCategory GetCategory(string uniqueId)
        {
            // Throws InvalidKeyException for an ID that is not plain decimal digits. The decoded
            // entry number is thrown away and only the type part is used.
            FromUniqueId(uniqueId, out MenuEntryDisplayType displayType);
            return GetCategory(displayType);
        }

        /// <summary>
        /// The identifiers are joined with underscores after the prefix, so Caption with 12 and 3
        /// gives "capt_12_3". With no identifiers the result is just the prefix. A TextType value
        /// outside the four cases throws ArgumentOutOfRangeException.
        /// </summary>
        public static TextId GetTextId(TextType type, params int[] identifiers)
        {
            string prefix = type switch
            {
                TextType.Caption => TEXT_ID_PREFIX_CAPTION,
                TextType.InfoText => TEXT_ID_PREFIX_INFO,
                TextType.UnitText => TEXT_ID_PREFIX_UNIT,
                TextType.StringParameterText => TEXT_ID_PARAMETER_TEXT,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, $"Text ID generation type {type} not implemented!"), //Default, should never happen!
            };
            // string.Join(char, int[]) formats each integer with its own ToString before joining,
            // and the string is then converted by TextId's explicit cast.
            return (TextId) (prefix + string.Join('_', identifiers));
        }

        /// <summary>
        /// Chooses the prefix GetTextId puts in front of the identifiers. Only these four values
        /// have a prefix mapping.
        /// </summary>
        public enum TextType
        {
            Caption = 0,
            InfoText = 1,
            UnitText = 2,
            StringParameterText = 3
        }
    }
}
