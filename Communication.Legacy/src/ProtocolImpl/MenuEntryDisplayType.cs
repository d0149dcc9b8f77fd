namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// The type how a menu entry is displayed
/// Overriding certain reserved types to pass more information here
/// </summary>
internal enum MenuEntryDisplayType : byte
{
    /// <summary>
    /// Type in the orig. source: MENU_PARAM_FUNCTION (0)
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_TABLE (1)
    /// </summary>
    SelectionMenu = 1,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_INTEGER (3)
    /// </summary>
    IntegerReadonly = 3,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_REAL (4)
    /// </summary>
    StringReadonly = 4,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_REAL (5)
    /// </summary>
    [Obsolete]
    CurrentDateReadonly = 5,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_REAL (6)
    /// </summary>
    [Obsolete]
    CurrentTimeReadonly = 6,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_INTEGER_SET (7)
    /// </summary>
    IntegerParameter = 7,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_TABLE_SET (8)
    /// </summary>
    BooleanParameter = 8,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_REAL_SET (9)
    /// </summary>
    StringParameterSecondaryBoiler = 9,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_WEEKDAY_TIME_SET (10)
    /// </summary>
    TimeParameter = 10,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_WEEKDAY_DISPLAY (11)
    /// </summary>
    WeekdayParameter = 11,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_DATE_SET (12)
    /// </summary>
    [Obsolete]
    SetDate = 12,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_TIME_SET (13)
    /// </summary>
    [Obsolete]
    SetTime = 13,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_CONFIG_SET (14)
    /// </summary>
    ConfigurationMenu = 14,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_ALL_OPTIONS_SET (15)
    /// </summary>
    OptionsMenu = 15,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_CODE_SET (16)
    /// </summary>
    [Obsolete]
    SetLoginCode = 16,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_DIGITAL_OUTPUT_DISPLAY (17)
    /// </summary>
    BinaryOutputManipulatable = 17,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_ANALOG_OUTPUT_DISPLAY (18)
    /// </summary>
    AnalogOutputManipulatable = 18,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_DIGITAL_INPUT_DISPLAY (19)
    /// </summary>
    BinaryInputManipulatable = 19,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_ERROR (20)
    /// </summary>
    [Obsolete]
    CurrentErrorList = 20,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_FACTORY_RESET (21)
    /// </summary>
    [Obsolete]
    FactoryReset = 21,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_VIEW_SOFTWARE (22)
    /// </summary>
    [Obsolete]
    SoftwareVersion = 22,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_TEST (23)
    /// </summary>
    [Obsolete]
    ManualOperationMenu = 23,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_DYNAMIC_VALUE (24)
    /// </summary>
    [Obsolete]
    ManualOperationForwardBackwards = 24,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_READ_ONLY_DISPLAY_OPTIONS (25)
    /// </summary>
    ManualOperationBinaryOutput = 25,

    /// <summary>
    /// (Weekday) Time Scheduler...
    /// Type in the orig. source: MENU_PARAM_SET_WEEKDAY_PROG (26)
    /// </summary>
    [Obsolete]
    WeekProgram = 26,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SET_LANGUAGE (29)
    /// </summary>
    [Obsolete]
    LanguageSelection = 29,

    /// <summary>
    /// Reserved is 71 and overwritten with 30...
    /// Type in the orig. source: MENU_PARAM_READ_ONLY_DISPLAY_ERROR_LIST (30)
    /// </summary>
    [Obsolete]
    ShowErrorBuffer = 30,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_DELETE_ERROR_LIST (31)
    /// </summary>
    /// <remarks>Seems to coincide with BUFFER_OVERFLOW in the old description</remarks>
    [Obsolete]
    DeleteErrorBuffer = 31,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SET_MENU_PAGE (33)
    /// </summary>
    MenuListJump = 33,

    /// <summary>
    /// LMU Read "Boiler State"
    /// Type in the orig. source: MENU_PARAM_READ_ONLY_INTEGER_ERROR_LIST (34)
    /// </summary>
    ShowOperationalState = 34,

    /// <summary>
    /// This is for the LMU I did not found an equivalent in the MT version...
    /// Type in the orig. source: MENU_PARAM_WEEKDAY_TIME_READ (35)
    /// </summary>
    /// <remarks>Used to have a different name "Load Heating Times Default Program"</remarks>
    [Obsolete]
    LoadHeatingTimesDefaultProgram = 35,

    /// <summary>
    /// This has been changed with the MT internal parameters truncating "longer than 6 prg entries" information...
    /// One 'Type' for SWITCHING_TIME and SWITCHING_TIME_WEEKDAY...
    /// Type in the orig. source: MENU_PARAM_SWITCHING_TIME_ARRAY_SET (38)
    /// </summary>
    /// <remarks>
    /// Marked as NOT_SUPPORTED_MESSAGE in subpage_decoder
    /// </remarks>
    [Obsolete("Time schedules are extracted differently and their display type is overwritten with a reserved value.")]
    SwitchingTimesParameter = 38, // MENU_PARAM_SWITCHING_TIME_ARRAY_SET (38)

    /// <summary>
    /// Type in the orig. source: 38 (AFAIUI: redundant param to 71)
    /// </summary>
    /// <remarks>
    /// orig. Menu_param: MENU_PARAM_SWITCHING_TIME_ARRAY_WEEKDAY_SET (39)
    /// Marked as NOT_SUPPORTED_MESSAGE in subpage_decoder
    /// </remarks>
    /// <remarks>
    /// This one does NOT match directly in function, each api definition or parameter does have subtly
    /// different method for schedule handling.
    /// Examples from spec: SWITCHING_TIME_WEEKDAY_WINDOW (123),
    /// for HCP_@TW_1_1_1_HK1_BAUST_ZEIT_H1 (424)
    /// </remarks>
    SwitchingTimesWeekdayParameter = 39,

    /// <summary>
    /// Carries two integer parameters shown with a schema image.
    /// </summary>
    SchemaImageTwoIntegerParams = 40, // MENU_PARAM_TWO_INTEGER (40)

    /// <summary>
    /// Value 42 follows 40 directly; 41 and 43 are not defined here.
    /// </summary>
    HydraulicSelection = 42,

    /// <summary>
    /// Invalid (response in this case):
    /// o=> announced: 10 01 24 00 4A 17 05 01 00 E6 06 D4 00 2C 00 0C 0E 07 00 44 02 54 00 06 00 64 01 34 00 7F 00 00 00 03 00 02 00 01 FF
    /// o<= messaged: 
    /// </summary>
    [Obsolete]
    DefaultSchemaParameterConfiguration = 44, // MENU_PARAM_DEFAULT_SCHEMA_PARAMETER_CONFIGURATION (44)

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SELECTION (45)
    /// </summary>
    SelectionMenu2 = 45,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SELECTION_2 (46)
    /// </summary>
    SelectionMenu3 = 46,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_OPERATION_VALUE_SELECTION (47)
    /// </summary>
    StringSelectionOperationMode = 47,

    /// <summary>
    /// Seems to match with `Menu_pram: MENU_PARAM_DEFAULT_SCHEMA_PARAMETER_POSITION_SELECTION`
    /// </summary>
    [Obsolete]
    DefaultSchemaParameterPositionSelection = 48,

    /// <summary>
    /// Announced
    /// </summary>
    [Obsolete]
    ReadOnlyBusValues = 49,

    /// <summary>
    /// Announced
    /// </summary>
    SelectionMenuControlDevices = 50,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SELECTION_2 (51)
    /// </summary>
    [Obsolete]
    ErrorInformation = 51,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SELECTION_BOILER_2 (52)
    /// Corresponding to PP68 in P4 but not anywhere in the LMU/I920 HW)? (in any case the new UK boilers do not use this fooling...)
    /// </summary>
    SelectionMenuBoiler2 = 52,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_OPERATION_VALUE_SELECTION_BOILER_2 (53)
    /// </summary>
    SelectionMenuBoiler2OperationMode = 53,

    /// <summary>
    /// Type in the orig. source: PARAM_REAL_ONLY_READ_DISPLAY_N_LANG (54)
    /// Sample param₁: $369,369.36'HcP - System - Zustand RBE wechselweise' (key, min, max being InfoVar [204…216]) (id 869)
    /// Sample param₂: $BK - RBE (an 1 WR) - Warning (V1424) ($InfoVar [1] / 436C/#2527) (id 1424)
    /// Discovery of contents… params₁: RemoteAdjusterConfiguration; params₂: …RemoteAdjusterConfigurationFather
    /// </summary>
    StringReadonlyRemoteAdjuster = 54,

    /// <summary>
    /// Tested NOT in use by the LMU/I920 HW...
    /// Type in the orig. source: MENU_PARAM_OPTION_SELECTION (55)
    /// </summary>
    SelectionMenuOptions = 55,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_ALL_OPTIONS_SET_NO_CONFIG (56)
    /// </summary>
    OptionsMenuIfNoConfiguration = 56,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_PUMP_CONFIGURATION (57)
    /// Tested NOT in use by the LMU/I920 HW...
    /// </summary>
    PumpConfigurationMenu = 57,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_WEEKDAY_TIME_READ (58)
    /// In LMU Firmware normally used together with MENU_PARAM_TIME_WEEKDAY_READ (37)
    /// </summary>
    /// <remarks>
    /// Not displayable
    /// Marked as NOT_SUPPORTED_MESSAGE in subpage_decoder
    /// Already existing: 74,239 SET_PARAMETER_INTERNAL_CYCLIC_SCHEDULING_TIME
    /// Tested in P4 an NOT in use by the LMU/I920 HW
    /// </remarks>
    /// <example>
    /// German display long date format:
    /// Montag:18:15:18:30:19:45:20:00:21:15:22:00:…:0:0:0:0:-:-:-
    /// 0
    /// English display long date format:
    /// Monday:…:0:0:0:0:-:-:-
    /// 0
    /// </example>
    [Obsolete]
    ShowCurrentSwitchingTimes = 58,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_REAL_REAL_SET (59)
    /// </summary>
    TwoValuesEntry = 59,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SELECTION_MATERIAL (60)
    /// </summary>
    SelectionMaterial = 60,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_BOILER_IGNITION_SELECTION (61)
    /// </summary>
    SelectionIgnitionMode = 61,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_BOILER_CONTROL_PANEL_CONFIGURE (62)
    /// </summary>
    AssignDisplay = 62,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_BOILER_CONTROL_PANEL_SELECT (63)
    /// </summary>
    /// <remarks>
    /// Tested NOT in use by the LMU/I920 HW...
    /// Otherwise with controlpaneldefinition_decoder.
    /// </remarks>
    AssignDisplaySelection = 63,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_CONTROL_PANEL_HEATING_CIRCUIT (64)
    /// </summary>
    /// <remarks>(heatingcircuitdefinition_encoder)</remarks>
    AssignHeatingCircuitToADisplay = 64,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_CONTROL_PANEL_DHW_MODULE (65)
    /// </summary>
    AssignDhwTankToADisplay = 65,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SET_DATE_AND_TIME (66)
    /// </summary>
    [Obsolete]
    ConfigureDateAndTime = 66,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_BOILER_SELECTION (67)
    /// </summary>
    BoilerSelection = 67,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_BOILER_SELECTION_P4 (68)
    /// </summary>
    BoilerSelectionP4 = 68,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_MENU_LIST_TITLE (69)
    /// standard text for digital settings at the controller
    /// </summary>
    MenuSelectionSmallText = 69,

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_INTEGER_READ_ONLY (70)
    /// (PP1207 gets 62, PP1206 gets 66)
    /// Unlike display type 64, display type 70 shows * × 10^Scale without the unit that is displayed with display type 64...
    /// </summary>
    IntegerUnsignedReadonly = 70,
    /// <summary>
    /// Numbered 71 even though the ShowErrorBuffer remark mentions a reserved 71 being overwritten
    /// with 30.
    /// </summary>
    PumpControllerMode = 71, // PP1034? @'EMS_0082493801_PZ75_04.08_UK.mt' with PP1034: non-controlled and 3 variants of controlled pumps

    // ≥SW10; but pending: unknown of usage at our side [should be available, cf. 4000 UK tech doc]
    /// <summary>
    /// Type in the orig. source: MENU_PARAM_SEASONAL_CHANGE (72)
    /// (No entirely sure on this one - cannot even see valid text correlations!)
    /// </summary>
    [Obsolete]
    DemoSoftwareSelection = 72,

    /// <summary>
    /// 74 and 75 are not defined; StringListSelectionParameter follows at 76.
    /// </summary>
    [Obsolete]
    SelectionPartialLoadChimneySweeper = 73, // MENU_PARAM_PARTIAL_LOAD (73)
    StringListSelectionParameter = 76, // MENU_PARAM_BOIL_SW_LAY_TEXT (76)

    /// <summary>
    /// Mostly being obsolete, this complements SelectionMenu and is here
    /// for readonly selection items
    /// </summary>
    StringListSelectionReadonly = 77, // MENU_PARAM_BOIL_SW_LAY_TEXT_READ_ONLY (77)

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_OPERATION_VALUE_SELECTION_2 (78)
    /// </summary>
    HeatingCircuitOperationMode = 78,
    /// <summary>
    /// Sensor configuration menu.
    /// </summary>
    SensorConfigurationMenu = 79, // MENU_PARAM_SENSOR_CONFIGUARTION (79)

    /// <summary>
    /// Same as <see cref="SelectionMenu"/> but specific
    /// for PP23 which also must explicitly show "*Always OFF"
    /// as a choice.
    /// Note at least as long as we keep the PP23 parameters as writable (not read only): 
    /// looks like we also have fail-predictions that the OFF setting (or even OFF×2) can lead to wrong ERROR detection...
    /// </summary>
    [Obsolete]
    BoilerOnOffRoomDisplay = 80, // MENU_PARAM_SELECTION_BOILER_ON_OFF_ROOM_DISPLAY (80)

    /// <summary>
    /// Type in the orig. source: MENU_PARAM_OPERATION_VALUE_SELECTION_BUTTON_DISPLAY (81)
    /// </summary>
    [Obsolete]
    StringSelectionParameterButtonDisplay = 81,

    /// <summary>
    /// 222 and 223 sit far above the other values; time schedules get one of these in place of
    /// their original display type.
    /// </summary>
    TimeScheduleReserved = 222, // MENU_PARAM_Reserved (222)
    TimeScheduleWindowReserved = 223 // MENU_PARAM_Reserved (223)
}

/// <summary>
/// Describes the next entry in a series of specific values...
/// </summary>
/// <remarks>Orig. enum name MENU_ENRTY_NEXT </remarks>
internal enum NextEntry : byte
{
    No = 0x00,
    Yes = 0x01
}
