/*
 * Defines the shared string keys, type names and integer codes used when reading value and menu
 * data, plus two lookups built on them. Several keys equal JSON property names of the generated
 * UiStructure classes, such as "_Id", "TextId" and "FullQualifiedTextId". The class holds no
 * state, so its members can be called in any order.
 */
#nullable disable

using System;

namespace Communication.REST.ModelApi.Data.v1_0_1
{
    /// <summary>
    /// Const values are copied into calling code at compile time, so code in other assemblies picks
    /// up a changed value only after it is rebuilt.
    /// </summary>
    internal static class ModelApiDtoConverterDefs
    {
        public const string VALUE_TYPE_NUMBER_VALUE = @"NumberValue";

        public const string VALUE_TYPE_TEXT_VALUE = @"TextValue";

        public const string VALUE_TYPE_STRING_VALUE = @"StringValue";

        public const string VALUE_TYPE_STRING_LIST_VALUE = @"StringListValue";

        public const string VALUE_TYPE_BOOLEAN_VALUE = @"BooleanValue";

        public const string VALUE_TYPE_MANUAL_NUMBER_VALUE = @"ManualNumberParameter";

        public const string VALUE_TYPE_DIRECTIONAL_MANUAL_NUMBER_VALUE = @"DirectionalManualNumberParameter";

        public const string VALUE_TYPE_MANUAL_BOOL_VALUE = @"ManualBoolValue";

        public const string VALUE_TYPE_TIME_SCHEDULE_VALUE = @"TimeScheduleValue";

        public const string VALUE_TYPE_POINT_ARRAY_VALUE = @"PointArrayValue";

        public const string VALUE_TYPE_POINT_OF_TIME_VALUE = @"PointOfTimeValue";

        public const string VALUE_TYPE_DATE_TIME_VALUE = @"TimestampValue";

        public const string VALUE_TYPE_LIMITED_NUMBER_VALUE = @"LimitedNumberValue";

        public const string VALUE_TYPE_IPV4_ADDRESS_VALUE = @"IpV4AddressValue";

        public const string VALUE_TYPE_RELATION_VALUE = @"RelationValue";

        public const string VALUE_TYPE_RELATION_ARRAY_VALUE = @"RelationArrayValue";

        public const string VALUE_TYPE_MANUAL_STRING_LIST_VALUE = @"ManualStringListValue";

        public const string VALUE_TYPE_TARGET_POSITION_MANUAL_NUMBER_VALUE = @"TargetPositionManualNumberParameter";

        public const string VALUE_TYPE_INT_VALUE = "IntValue";

        public const string VALUE_TYPE_UNSIGNED_INT_VALUE = "UIntValue";

        /// <summary>
        /// Same text as VALUE_ID below and as the "_Id" JSON key of the generated classes; changing
        /// one without the others breaks the match.
        /// </summary>
        public const string VALUE_META_ID = @"_Id";

        public const string VALUE_META_NAME = @"Name";

        public const string VALUE_META_TEXT_ID = @"TextId";

        public const string VALUE_META_FULL_QUALIFIED_TEXT_ID = @"FullQualifiedTextId";

        public const string VALUE_META_UNIT_ID = @"UnitId";

        public const string VALUE_META_UNIT_TEXT_ID = @"UnitTextId";

        public const string VALUE_META_DEFAULT_VALUE = @"DefaultValue";

        public const string VALUE_META_NUMERIC_MIN_VALUE = @"Min";

        public const string VALUE_META_NUMERIC_MAX_VALUE = @"Max";

        public const string VALUE_META_NUMERIC_DECIMALS = @"Decimal";

        public const string VALUE_META_NUMERIC_STEP_WIDTH = @"StepWidth";

        public const string VALUE_META_NUMERIC_LIMITED_MIN_REF = @"MinRefValue";

        public const string VALUE_META_NUMERIC_LIMITED_MAX_REF = @"MaxRefValue";

        public const string VALUE_META_TARGET_POSITION_IS_REACHED = @"IsTargetPositionReached";

        public const string VALUE_META_TEXT_MIN_LENGTH = @"MinLength";

        public const string VALUE_META_TEXT_MAX_LENGTH = @"MaxLength";

        public const string VALUE_META_STRING_LIST_POSSIBLE_VALUES = @"PossibleValues";

        public const string VALUE_META_STRING_LIST_SELECTABLE_POSSIBLE_VALUES = @"SelectablePossibleValues";



        public const string VALUE_ID = @"_Id";

        public const string VALUE = @"Value";

        public const string VALUE_IS_EDITABLE = @"Editable";

        public const string VALUE_MANUAL_VALUE = @"ManualValue";

        public const string VALUE_OPERATION_MODE = @"OperationMode";

        /// <summary>
        /// Operation mode codes are plain ints: 0 is auto and 1 is manual, and no other value is
        /// defined here.
        /// </summary>
        public const int VALUE_OPERATION_MODE_AUTO = 0;

        public const int VALUE_OPERATION_MODE_MANUAL = 1;

        public const string MANUAL_DIRECTION_MODE = @"ManualDirection";

        /// <summary>
        /// Direction codes run from 0 to 3: stop, open, close, then target position.
        /// </summary>
        public const int MANUAL_DIRECTION_MODE_STOP = 0;

        public const int MANUAL_DIRECTION_MODE_OPEN = 1;

        public const int MANUAL_DIRECTION_MODE_CLOSE = 2;

        public const int MANUAL_DIRECTION_MODE_TARGET_POSITION = 3;



        /// <summary>
        /// Two text-id prefixes, each ending in a hyphen.
        /// </summary>
        public const string TEXT_ID_DEFAULT_PREFIX = @"text-";

        public const string TEXT_ID_INFO_PREFIX = @"info-";



        /// <summary>
        /// "Submenus" and "Values" are menu keys; note "Values" differs from VALUE ("Value") by one
        /// letter.
        /// </summary>
        public const string MENU_SUB_MENU = "Submenus";

        public const string MENU_SUB_MENU_VALUES = "Values";

        public const string MENU_READ_PERMISSION = "ReadPermission";


        /// <summary>
        /// Returns true for exactly five value types: IPv4 address, point array, point of time,
        /// relation and relation array.
        /// </summary>
        public static bool IsIgnoredValueType(string typeStr)
        {
            // The match is exact and case-sensitive, so "pointarrayvalue" returns false, and so do
            // null and the empty string. Constant patterns need const values, so any new case must
            // also be a const.
            return typeStr switch
            {
                VALUE_TYPE_IPV4_ADDRESS_VALUE => true,
                VALUE_TYPE_POINT_ARRAY_VALUE => true,
                VALUE_TYPE_POINT_OF_TIME_VALUE => true,
                VALUE_TYPE_RELATION_VALUE => true,
                VALUE_TYPE_RELATION_ARRAY_VALUE => true,
                _ => false,
            };
        }

        /// <summary>
        /// Maps a component type to the name of its status value.
        /// </summary>
        public static string GetStatusValueName(string componentTypeValue)
        {
            // Only the exact string "DHW" gives "dhwControllerActualState"; any other input,
            // including null or "dhw", gives "actualState".
            return componentTypeValue switch
            {
                "DHW" => "dhwControllerActualState",
                _ => "actualState",
            };
        }

    }
}
