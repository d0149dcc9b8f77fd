namespace Communication.REST.ModelApi.Data.v1_1_2;

/// <summary>   The model API DTO converter defs. </summary>
internal static class ModelApiDtoConverterDefs
{
    /// <summary>   The vValue type number value. </summary>
    public const string VALUE_TYPE_NUMBER_VALUE = "NumberValue";
    /// <summary>   The vValue type text value. </summary>
    public const string VALUE_TYPE_TEXT_VALUE = "TextValue";
    /// <summary>   The vValue type string value. </summary>
    public const string VALUE_TYPE_STRING_VALUE = "StringValue";
    /// <summary>   The vValue type string list value. </summary>
    public const string VALUE_TYPE_STRING_LIST_VALUE = "StringListValue";
    /// <summary>   The value type boolean value. </summary>
    public const string VALUE_TYPE_BOOLEAN_VALUE = "BooleanValue";
    /// <summary>   The value type manual number value. </summary>
    public const string VALUE_TYPE_MANUAL_NUMBER_VALUE = "ManualNumberParameter";
    /// <summary>   The value directional manual number value. </summary>
    public const string VALUE_TYPE_DIRECTIONAL_MANUAL_NUMBER_VALUE = "DirectionalManualNumberParameter";
    /// <summary>   The value type manual bool value. </summary>
    public const string VALUE_TYPE_MANUAL_BOOL_VALUE = "ManualBoolValue";
    /// <summary>   The vValue type time schedule value. </summary>
    public const string VALUE_TYPE_TIME_SCHEDULE_VALUE = "TimeScheduleValue";
    /// <summary>   The vValue type point array value. </summary>
    public const string VALUE_TYPE_POINT_ARRAY_VALUE = "PointArrayValue";
    /// <summary>   The vValue type point of time value. </summary>
    public const string VALUE_TYPE_POINT_OF_TIME_VALUE = "PointOfTimeValue";
    /// <summary>   The value type date time value. </summary>
    public const string VALUE_TYPE_DATE_TIME_VALUE = "TimestampValue";
    /// <summary>   The value type limited number value. </summary>
    public const string VALUE_TYPE_LIMITED_NUMBER_VALUE = "LimitedNumberValue";
    /// <summary>   The vValue type ip v 4 address value. </summary>
    public const string VALUE_TYPE_IPV4_ADDRESS_VALUE = "IpV4AddressValue";
    /// <summary>   Value used for vValue type relation value. </summary>
    public const string VALUE_TYPE_RELATION_VALUE = "RelationValue";
    /// <summary>   Value used for vValue type relation array value. </summary>
    public const string VALUE_TYPE_RELATION_ARRAY_VALUE = "RelationArrayValue";
    /// <summary>   value used for manual string list value type. </summary>
    public const string VALUE_TYPE_MANUAL_STRING_LIST_VALUE = "ManualStringListValue";
    /// <summary>   Value used for target position type. </summary>
    public const string VALUE_TYPE_TARGET_POSITION_MANUAL_NUMBER_VALUE = "TargetPositionManualNumberParameter";

    /// <summary>   The vValue type int value. </summary>
    public const string VALUE_TYPE_INT_VALUE = "IntValue";
    /// <summary>   The vValue type unsigned int value. </summary>
    public const string VALUE_TYPE_UNSIGNED_INT_VALUE = "UIntValue";

    /// <summary>   The vValue meta identifier. </summary>
    public const string VALUE_META_ID = "_Id";
    /// <summary>   The vValue meta name. </summary>
    public const string VALUE_META_NAME = "Name";
    /// <summary>   The vValue meta full name. </summary>
    public const string VALUE_META_FULL_NAME = "FullName";
    /// <summary>   The vValue meta text identifier. </summary>
    public const string VALUE_META_TEXT_ID = "TextId";
    /// <summary>   The vValue meta full qualified text identifier. </summary>
    public const string VALUE_META_FULL_QUALIFIED_TEXT_ID = "FullQualifiedTextId";

    /// <summary>   Identifier for the vValue meta unit. </summary>
    public const string VALUE_META_UNIT_ID = "UnitId";
    /// <summary>   The vValue meta unit text identifier. </summary>
    public const string VALUE_META_UNIT_TEXT_ID = "UnitTextId";
    /// <summary>   The vValue meta default value. </summary>
    public const string VALUE_META_DEFAULT_VALUE = "DefaultValue";
    /// <summary>   Identifier for the vValue meta numeric minimum. </summary>
    public const string VALUE_META_NUMERIC_MIN_VALUE = "Min";
    /// <summary>   Identifier for the vValue meta numeric maximum. </summary>
    public const string VALUE_META_NUMERIC_MAX_VALUE = "Max";
    /// <summary>   The vValue meta numeric decimals. </summary>
    public const string VALUE_META_NUMERIC_DECIMALS = "Decimal";
    /// <summary>   Width of the vValue meta numeric step. </summary>
    public const string VALUE_META_NUMERIC_STEP_WIDTH = "StepWidth";

    /// <summary>   The vValue meta numeric limited minimum reference. </summary>
    public const string VALUE_META_NUMERIC_LIMITED_MIN_REF = "MinRefValue";
    /// <summary>   The vValue meta numeric limited maximum reference. </summary>
    public const string VALUE_META_NUMERIC_LIMITED_MAX_REF = "MaxRefValue";

    /// <summary>   The vValue meta target position is reached. </summary>
    public const string VALUE_META_TARGET_POSITION_IS_REACHED = "IsTargetPositionReached";

    /// <summary>   The vValue meta text minimum length. </summary>
    public const string VALUE_META_TEXT_MIN_LENGTH = "MinLength";
    /// <summary>   The vValue meta text maximum length. </summary>
    public const string VALUE_META_TEXT_MAX_LENGTH = "MaxLength";

    /// <summary>   The vValue meta string list possible values. </summary>
    public const string VALUE_META_STRING_LIST_POSSIBLE_VALUES = "PossibleValues";
    /// <summary>   The vValue meta string list selectable possible values. </summary>
    public const string VALUE_META_STRING_LIST_SELECTABLE_POSSIBLE_VALUES = "SelectablePossibleValues";

    /// <summary>   The vValue meta point array unit identifier x. </summary>
    public const string VALUE_META_POINT_ARRAY_UNIT_ID_X = "XUnitId";
    /// <summary>   The vValue meta point array unit text x. </summary>
    public const string VALUE_META_POINT_ARRAY_UNIT_TEXT_X = "XUnitTextId";
    /// <summary>   The vValue meta point array unit identifier y. </summary>
    public const string VALUE_META_POINT_ARRAY_UNIT_ID_Y = "YUnitId";
    /// <summary>   The vValue meta point array unit text y. </summary>
    public const string VALUE_META_POINT_ARRAY_UNIT_TEXT_Y = "YUnitTextId";
    /// <summary>   The vValue meta point array minimum x. </summary>
    public const string VALUE_META_POINT_ARRAY_MINIMUM_X = "XMin";
    /// <summary>   The vValue meta point array maximum x. </summary>
    public const string VALUE_META_POINT_ARRAY_MAXIMUM_X = "XMax";
    /// <summary>   The vValue meta point array minimum y. </summary>
    public const string VALUE_META_POINT_ARRAY_MINIMUM_Y = "YMin";
    /// <summary>   The vValue meta point array maximum y. </summary>
    public const string VALUE_META_POINT_ARRAY_MAXIMUM_Y = "YMax";

    /// <summary>   The vValue identifier. </summary>
    public const string VALUE_ID = "_Id";
    /// <summary>   The vValue. </summary>
    public const string VALUE = "Value";
    /// <summary>   The vValue full name. </summary>
    public const string VALUE_FULL_NAME = "FullName";

    /// <summary>   The value is editable. </summary>
    public const string VALUE_IS_EDITABLE = "Editable";
    /// <summary>   The value is invalid. </summary>
    public const string VALUE_IS_INVALID = "IsInvalid";

    /// <summary>   The vValue operation mode. </summary>
    public const string VALUE_MANUAL_VALUE = "ManualValue";
    /// <summary>   The vValue operation mode. </summary>
    public const string VALUE_OPERATION_MODE = "OperationMode";
    /// <summary>   The vValue operation mode auto. </summary>
    public const int VALUE_OPERATION_MODE_AUTO = 0;
    /// <summary>   The vValue operation mode manual. </summary>
    public const int VALUE_OPERATION_MODE_MANUAL = 1;


    /// <summary>   The vValue manual direction mode. </summary>
    public const string MANUAL_DIRECTION_MODE = "ManualDirection";
    /// <summary>   The vValue manual direction mode stop. </summary>
    public const int MANUAL_DIRECTION_MODE_STOP = 0;
    /// <summary>   The vValue manual direction mode open. </summary>
    public const int MANUAL_DIRECTION_MODE_OPEN = 1;
    /// <summary>   The vValue manual direction mode close. </summary>
    public const int MANUAL_DIRECTION_MODE_CLOSE = 2;
    /// <summary>   Used in the target position mode, if no direction buttons are updated. </summary>
    public const int MANUAL_DIRECTION_MODE_TARGET_POSITION = 3; //Target position is not a manual direction, but no direction buttons should be pressed.


    /// <summary>   The vValue meta point array points. </summary>
    public const string VALUE_META_POINT_ARRAY_POINTS = "Points";
    /// <summary>   The vValue meta point x. </summary>
    public const string VALUE_META_POINT_X = "X";
    /// <summary>   The vValue meta point y. </summary>
    public const string VALUE_META_POINT_Y = "Y";


    /// <summary>   The text identifier default prefix. </summary>
    public const string TEXT_ID_DEFAULT_PREFIX = "text-";
    /// <summary>   The text identifier information prefix. </summary>
    public const string TEXT_ID_INFO_PREFIX = "info-";

    /// <summary>   The menu sub menu. </summary>
    public const string MENU_SUB_MENU = "Submenus";
    /// <summary>   The menu sub menu values. </summary>
    public const string MENU_SUB_MENU_VALUES = "Values";
    /// <summary>   A dictionary containing the menu read permissions. </summary>
    public const string MENU_READ_PERMISSION = "ReadPermission";

    /// <summary>   Check if any of the non comparable types are returned by the model API. </summary>
    /// <param name="typeStr">  Type string from the JSON. </param>
    /// <returns>   True if it is at least one of the non comparable ones. </returns>
    public static bool IsIgnoredValueType(string typeStr)
    {
        // The switch compares with ordinal, case-sensitive string equality, so a type string that
        // differs only in case is not treated as ignored. A null typeStr matches no case and
        // returns false, so it is not treated as ignored either.
        switch (typeStr)
        {
            // These four cases fall through to one shared return, so adding a new ignored type
            // only needs one more case label here. Types listed here are reported as
            // non-comparable. Every type constant not listed, including TimeScheduleValue and
            // PointArrayValue, returns false and so still counts as comparable.
            case VALUE_TYPE_IPV4_ADDRESS_VALUE:
            // PointOfTimeValue is ignored here. Point-of-time objects nested inside a
            // TimeScheduleValue are not affected by this check, because that check looks only at
            // the outer type string.
            case VALUE_TYPE_POINT_OF_TIME_VALUE:
            // RelationValue and RelationArrayValue are separate type strings, so each needs its
            // own case. Listing only one of them would let the other be treated as comparable.
            case VALUE_TYPE_RELATION_VALUE:
            case VALUE_TYPE_RELATION_ARRAY_VALUE:
                return true;
            // Unknown or future type strings end up here and are therefore treated as comparable
            // by default, not ignored.
            default:
                return false;
        }
    }

    /// <summary>   Gets the time status value name in the backend. </summary>
    /// <param name="componentTypeValue">   The type of the component. </param>
    /// <returns>   The status value name. </returns>
    public static string GetStatusValueName(string componentTypeValue)
    {
        // Only the exact, case-sensitive type string "DHW" selects the hot-water status name; any
        // other value, including null or an empty string, falls through to the generic
        // "actualState". A component typed "dhw" or " DHW" therefore reports the generic name, so
        // callers must pass the Type field unaltered.
        if (componentTypeValue == "DHW")
        {
            // This name must match the backend value exactly; a component of type "DHW" reports
            // its state under this name and not under "actualState". Renaming it here breaks
            // status lookup for hot-water components only.
            return "dhwControllerActualState";
        }
        else
        {
            // Default for every non-DHW component, so a new component type that carries its own
            // status name needs its own branch above this one, or it will be read from
            // "actualState".
            return "actualState";
        }
    }
}
