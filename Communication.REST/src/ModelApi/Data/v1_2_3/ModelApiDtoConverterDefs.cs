/*
 * Collects the fixed strings and integer codes used to read version 1.2.3 Model API value data,
 * plus two small lookups built on them. Callers match a value's type text against the VALUE_TYPE
 * constants, read its fields with the VALUE and VALUE_META keys, use IsIgnoredValueType to decide
 * whether to skip a type, and use GetStatusValueName to pick which value holds a component's
 * status. All members are static and nothing here changes after startup, so calls need no
 * particular order.
 */
using System;

namespace Communication.REST.ModelApi.Data.v1_2_3
{
    internal static class ModelApiDtoConverterDefs
    {
        /// <summary>
        /// Minimum version number that implements extended heating curve parameters. 
        /// <see cref="ModelApiValueDto.DefaultLineColorHex"/>.
        /// <see cref="ModelApiValueDto.DefaultLineThicknessPx"/>.
        /// <see cref="ModelApiValueDto.DefaultOffsetPerc"/>.
        /// <see cref="ModelApiValueDto.ValueAt0Perc"/>.
        /// <see cref="ModelApiValueDto.ValueAt100Perc"/>.
        /// <see cref="PointArrayValue.DisplayFormat"/>.
        /// </summary>
        public static readonly Version CHANGED_HEATING_CURVE_PARAMS_VERSION = new Version(1, 2, 3);

        /// <summary>
        /// The string, not the constant name, is what gets compared with incoming type text, and
        /// the match is exact and case-sensitive. Some names differ from their strings:
        /// VALUE_TYPE_MANUAL_NUMBER_VALUE holds "ManualNumberParameter", and
        /// VALUE_TYPE_DATE_TIME_VALUE holds "TimestampValue".
        /// </summary>
        public const string VALUE_TYPE_NUMBER_VALUE = "NumberValue";
        public const string VALUE_TYPE_TEXT_VALUE = "TextValue";
        public const string VALUE_TYPE_STRING_VALUE = "StringValue";
        public const string VALUE_TYPE_STRING_LIST_VALUE = "StringListValue";
        public const string VALUE_TYPE_BOOLEAN_VALUE = "BooleanValue";
        public const string VALUE_TYPE_MANUAL_NUMBER_VALUE = "ManualNumberParameter";
        public const string VALUE_TYPE_DIRECTIONAL_MANUAL_NUMBER_VALUE = "DirectionalManualNumberParameter";
        public const string VALUE_TYPE_MANUAL_BOOL_VALUE = "ManualBoolValue";
        public const string VALUE_TYPE_TIME_SCHEDULE_VALUE = "TimeScheduleValue";
        public const string VALUE_TYPE_POINT_ARRAY_VALUE = "PointArrayValue";
        public const string VALUE_TYPE_POINT_OF_TIME_VALUE = "PointOfTimeValue";
        public const string VALUE_TYPE_DATE_TIME_VALUE = "TimestampValue";
        public const string VALUE_TYPE_LIMITED_NUMBER_VALUE = "LimitedNumberValue";
        public const string VALUE_TYPE_IPV4_ADDRESS_VALUE = "IpV4AddressValue";
        public const string VALUE_TYPE_RELATION_VALUE = "RelationValue";
        public const string VALUE_TYPE_RELATION_ARRAY_VALUE = "RelationArrayValue";
        public const string VALUE_TYPE_MANUAL_STRING_LIST_VALUE = "ManualStringListValue";
        public const string VALUE_TYPE_TARGET_POSITION_MANUAL_NUMBER_VALUE = "TargetPositionManualNumberParameter";
        public const string VALUE_TYPE_INT_VALUE = "IntValue";
        /// <summary>
        /// Values of this type is used by blinds to show if target position has been reached.
        /// The value should not be editable by normal means and should not be visible to
        /// end users.
        /// </summary>
        public const string VALUE_TYPE_UNSIGNED_INT_VALUE = "UIntValue";
        /// <summary>
        /// IsIgnoredValueType reports this type as ignored, together with the IPv4, point-of-time,
        /// relation and relation-array types.
        /// </summary>
        public const string VALUE_TYPE_MANUAL_DIRECTIONAL_BOOL_VALUE = "ManualDirectionalBoolValue";

        /// <summary>
        /// Metadata field keys. Two of them carry the same text as value keys further down: "_Id"
        /// matches VALUE_ID, and "FullName" matches VALUE_FULL_NAME.
        /// </summary>
        public const string VALUE_META_ID = "_Id";
        public const string VALUE_META_NAME = "Name";
        public const string VALUE_META_FULL_NAME = "FullName";
        public const string VALUE_META_TEXT_ID = "TextId";
        public const string VALUE_META_FULL_QUALIFIED_TEXT_ID = "FullQualifiedTextId";
        public const string VALUE_META_UNIT_ID = "UnitId";
        public const string VALUE_META_UNIT_TEXT_ID = "UnitTextId";
        public const string VALUE_META_DEFAULT_VALUE = "DefaultValue";

        /// <summary>
        /// These keys match the properties listed in the CHANGED_HEATING_CURVE_PARAMS_VERSION
        /// summary at the top of the class.
        /// </summary>
        public const string VALUE_META_DEFAULT_LINE_COLOR_HEX = "DefaultLineColorHex";
        public const string VALUE_META_DEFAULT_LINE_THICKNESS = "DefaultLineThicknessPx";
        public const string VALUE_META_DEFAULT_LINE_OFFSET = "DefaultOffsetPerc";
        public const string VALUE_META_DEFAULT_LINE_VALUE_AT_0 = "ValueAt0Perc";
        public const string VALUE_META_DEFAULT_LINE_VALUE_AT_100 = "ValueAt100Perc";

        public const string VALUE_META_NUMERIC_MIN_VALUE = "Min";
        public const string VALUE_META_NUMERIC_MAX_VALUE = "Max";
        /// <summary>
        /// The key text is the singular "Decimal", not "Decimals".
        /// </summary>
        public const string VALUE_META_NUMERIC_DECIMALS = "Decimal";
        public const string VALUE_META_NUMERIC_STEP_WIDTH = "StepWidth";
        public const string VALUE_META_NUMERIC_LIMITED_MIN_REF = "MinRefValue";
        public const string VALUE_META_NUMERIC_LIMITED_MAX_REF = "MaxRefValue";

        public const string VALUE_META_TARGET_POSITION_IS_REACHED = "IsTargetPositionReached";
        public const string VALUE_META_TEXT_MIN_LENGTH = "MinLength";
        public const string VALUE_META_TEXT_MAX_LENGTH = "MaxLength";

        /// <summary>
        /// For how this key relates to the selectable list, see the summary on
        /// VALUE_META_STRING_LIST_SELECTABLE_POSSIBLE_VALUES.
        /// </summary>
        public const string VALUE_META_STRING_LIST_POSSIBLE_VALUES = "PossibleValues";

        /// <summary>
        /// Exactly the same as {@link #VALUE_META_STRING_LIST_POSSIBLE_VALUES} except that this can be presented as option in UI.
        /// If this is provided then {@link #VALUE_META_STRING_LIST_POSSIBLE_VALUES} are (possibly) 
        /// non-selectable enumeration names that are used for template strings.
        /// </summary>
        public const string VALUE_META_STRING_LIST_SELECTABLE_POSSIBLE_VALUES = "SelectablePossibleValues";

        /// <summary>
        /// Axis keys come in X and Y pairs: a unit id, a unit text id and a description text id for
        /// each axis.
        /// </summary>
        public const string VALUE_META_POINT_ARRAY_X_AXIS_UNIT_ID = "XUnitId";
        public const string VALUE_META_POINT_ARRAY_X_AXIS_UNIT_TEXT = "XUnitTextId";
        public const string VALUE_META_POINT_ARRAY_X_AXIS_LABEL = "XDescriptionTextId";
        public const string VALUE_META_POINT_ARRAY_Y_AXIS_UNIT_ID = "YUnitId";
        public const string VALUE_META_POINT_ARRAY_Y_AXIS_UNIT_TEXT = "YUnitTextId";
        public const string VALUE_META_POINT_ARRAY_Y_AXIS_LABEL = "YDescriptionTextId";
        public const string VALUE_META_POINT_ARRAY_DISPLAY_FORMAT = "DisplayFormat";
        /// <summary>
        /// These three strings are the known contents of the DisplayFormat field, not field keys
        /// themselves.
        /// </summary>
        public const string VALUE_META_POINT_ARRAY_DISPLAY_FORMAT_LIST_FORMAT = "ListFormat";
        public const string VALUE_META_POINT_ARRAY_DISPLAY_FORMAT_BAR_CHART = "BarChart";
        public const string VALUE_META_POINT_ARRAY_DISPLAY_FORMAT_HEATING_CURVE = "HeatingCurve";

        /// <summary>
        /// Keys read on the value object itself, as opposed to its metadata.
        /// </summary>
        public const string VALUE_ID = "_Id";
        public const string VALUE = "Value";
        public const string VALUE_FULL_NAME = "FullName";
        /// <summary>
        /// For boolean type values meaning "current operation mode" the editable field contains a list
        /// </summary>
        public const string VALUE_IS_EDITABLE = "Editable";
        public const string VALUE_IS_INVALID = "IsInvalid";

        /// <summary>
        /// The OperationMode field holds one of the two integer codes below: 0 means auto and 1
        /// means manual.
        /// </summary>
        public const string VALUE_MANUAL_VALUE = "ManualValue";
        public const string VALUE_OPERATION_MODE = "OperationMode";
        public const int VALUE_OPERATION_MODE_AUTO = 0;
        public const int VALUE_OPERATION_MODE_MANUAL = 1;

        /// <summary>
        /// Integer codes for the ManualDirection field, from 0 to 3: stop, open, close and target
        /// position.
        /// </summary>
        public const string MANUAL_DIRECTION_MODE = "ManualDirection";
        public const int MANUAL_DIRECTION_MODE_STOP = 0;
        public const int MANUAL_DIRECTION_MODE_OPEN = 1;
        public const int MANUAL_DIRECTION_MODE_CLOSE = 2;
        public const int MANUAL_DIRECTION_MODE_TARGET_POSITION = 3;

        /// <summary>
        /// The two prefixes differ only in their leading word and both end in a hyphen.
        /// </summary>
        public const string TEXT_ID_DEFAULT_PREFIX = "text-";
        public const string TEXT_ID_INFO_PREFIX = "info-";

        /// <summary>
        /// Keys read from a menu object: its child menus, its values and its read permission.
        /// </summary>
        public const string MENU_SUB_MENU = "Submenus";
        public const string MENU_SUB_MENU_VALUES = "Values";
        public const string MENU_READ_PERMISSION = "ReadPermission";

        /// <summary>
        /// Value types that should be ignored as they are not yet supported in the MVP UI:
        /// </summary>
        public static bool IsIgnoredValueType(string typeStr)
        {
            // A null or unrecognised string matches no case and falls through to default,
            // returning false. For example, "RelationValue" returns true and "NumberValue" returns
            // false.
            switch (typeStr) {
                case VALUE_TYPE_IPV4_ADDRESS_VALUE:
                case VALUE_TYPE_POINT_OF_TIME_VALUE:
                case VALUE_TYPE_RELATION_VALUE:
                case VALUE_TYPE_RELATION_ARRAY_VALUE:
                case VALUE_TYPE_MANUAL_DIRECTIONAL_BOOL_VALUE:
                    return true;
                default:
                    return false;
            }
        }

        public static string GetStatusValueName(string componentTypeValue)
        {
            // The comparison is ordinal and case-sensitive, so only the exact text "DHW" selects
            // "dhwControllerActualState". Any other input, including "dhw" or null, falls through
            // to "actualState".
            if ("DHW" == componentTypeValue) {
                return "dhwControllerActualState";
            } else {
                return "actualState";
            }
        }
    }
}
