/*
 * Declares integer-backed enums for back-end command and event codes, error classification, file
 * content format, UI languages, license denial reasons, product codes, user roles and weekdays.
 * Every member has an explicit value, so meaning rests on the numbers rather than on declaration
 * order: renumbering a member changes what any stored or exchanged integer stands for. ProductCode
 * alone has a negative member and gaps in its numbering; the other enums count up from 0 without
 * gaps.
 */
using System;
using Newtonsoft.Json;
using Communication.REST.Utils.Json;


namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb
{
    /// <summary>
    /// Codes run contiguously from 0 to 40; since each value is explicit, adding a member shifts no
    /// other code, but reusing a number would give two names to one code.
    /// </summary>
    internal enum CommandCode
    {
        
        /// <summary>
        /// As 0, RequestLicenseRole is also the value of an unset CommandCode.
        /// </summary>
        RequestLicenseRole = 0,
        
        GetDisplayInformation = 1,
        
        GetCoreModuleVersions = 2,
        
        UpdateAvailable = 3,
        
        SetNetworkConfiguration = 4,
        
        GetNetworkConfiguration = 5,
        
        ValidateNetworkConfiguration = 6,
        
        GetFacilityInfo = 7,
        
        SetFacilityInfo = 8,
        
        GetErrorList = 9,
        
        UpdateErrorList = 10,
        
        ClearErrorList = 11,
        
        GetErrorHistory = 12,
        
        ClearErrorHistory = 13,
        
        AcknowledgeErrors = 14,
        
        GetFacility = 15,
        
        ClearErrors = 16,
        
        GetUsbInfos = 17,
        
        ExportIbn = 18,
        
        ImportIbn = 19,
        
        ExportIbnToUsbDevice = 20,
        
        ImportIbnFromUsbDevice = 21,
        
        EnableDataLoggingOnUsbDevice = 22,
        
        DisableDataLoggingOnUsbDevice = 23,
        
        EnableDebugLoggingOnUsbDevice = 24,
        
        DisableDebugLoggingOnUsbDevice = 25,
        
        StartUpdate = 26,
        
        UnmountUsbDevice = 27,
        
        DumpDebugLogsOnUsbDevice = 28,
        
        GetSystemBootError = 29,
        
        StartSystemClone = 30,
        
        ResolveModelHash = 31,
        
        ChangeUserRole = 32,
        
        GetUiStructure = 33,
        
        GetLanguageFile = 34,
        
        ConfiguratorStart = 35,
        
        ConfiguratorAbort = 36,
        
        ConfiguratorUpdate = 37,
        
        ConfiguratorNext = 38,
        
        ConfiguratorPrev = 39,
        
        ConfiguratorFinish = 40,
        
    }
    
    /// <summary>
    /// A level below an ErrorGruopEnum to specify a specific state of the error.
    /// </summary>
    internal enum ErrorEvent
    {
        
        /// <summary>
        /// Unknown = 0 makes it the value of an unset ErrorEvent.
        /// </summary>
        Unknown = 0,
        
        Occurred = 1,
        
        Gone = 2,
        
        Acknowledged = 3,
        
    }
    
    /// <summary>
    /// A certain group of errors a GroupError can belong to.
    /// </summary>
    internal enum ErrorGroup
    {
        
        /// <summary>
        /// Unknown = 0 is what an unassigned ErrorGroup holds.
        /// </summary>
        Unknown = 0,
        
        Boiler = 1,
        
        Hydraulics = 2,
        
        Modules = 3,
        
        Connect = 4,
        
        Update = 5,
        
        Facility = 6,
        
        MaterialFeed = 7,
        
    }
    
    /// <summary>
    /// Severity used by errors.
    /// </summary>
    internal enum ErrorSeverity
    {
        
        /// <summary>
        /// Values order Info &lt; Warning &lt; Error &lt; Alarm, so a numeric test such as &gt;=
        /// Error selects Error and Alarm.
        /// </summary>
        Info = 0,
        
        Warning = 1,
        
        Error = 2,
        
        Alarm = 3,
        
    }
    
    /// <summary>
    /// Event codes are contiguous from 0 to 31.
    /// </summary>
    internal enum EventCode
    {
        
        NotifyUpdate = 0,
        
        UpdateProgress = 1,
        
        NotifyTerminalUpdate = 2,
        
        ChangeUser = 3,
        
        ReportUpdate = 4,
        
        CurrentDisplayVersion = 5,
        
        ReportTerminal = 6,
        
        LambdaProbeCalibrationError = 7,
        
        ConfigChanged = 8,
        
        TrustedSafeStateRequested = 9,
        
        UnTrustedSafeStateRequested = 10,
        
        CancelSafeStateRequested = 11,
        
        ChangeToSafeStateFailed = 12,
        
        AchievedTrustedSafeState = 13,
        
        AchievedUnTrustedSafeState = 14,
        
        LeaveSafeState = 15,
        
        ConnectSetActive = 16,
        
        ConnectStatusUpdate = 17,
        
        DoorOpened = 18,
        
        DoorClosed = 19,
        
        StartLambdaProbeCalibration = 20,
        
        AbortLambdaProbeCalibration = 21,
        
        LambdaProbeCalibrationStatusAndError = 22,
        
        ChimneySweepReadyForMeasurement = 23,
        
        StartChimneySweep = 24,
        
        AbortChimneySweep = 25,
        
        ChimneySweepStatusAndError = 26,
        
        ErrorsChanged = 27,
        
        UsbInfosChanged = 28,
        
        UiStructureAvailable = 29,
        
        UserRoleChanged = 30,
        
        PairRequest = 31,
        
    }
    
    /// <summary>
    /// Base64 encoded.
    /// </summary>
    internal enum FileContentFormat
    {
        
        /// <summary>
        /// The sole member, and also the default value.
        /// </summary>
        Base64 = 0,
        
    }
    
    /// <summary>
    /// Enum which represents all languages the UI supports.
    /// </summary>
    internal enum LanguageTypeUI
    {
        
        DE = 0,
        
        CS = 1,
        
        DA = 2,
        
        EN = 3,
        
        ES = 4,
        
        FI = 5,
        
        FR = 6,
        
        HR = 7,
        
        HU = 8,
        
        IT = 9,
        
        NL = 10,
        
        PL = 11,
        
        RU = 12,
        
        SL = 13,
        
        SR = 14,
        
        SV = 15,
        
        /// <summary>
        /// SK sits at 16 after SV, so value order is not name order.
        /// </summary>
        SK = 16,
        
    }
    
    
    /// <summary>
    /// Possible reasons why a license was denied.
    /// </summary>
    internal enum LicenseInvalidReason
    {
        /// <summary>
        /// None = 0 is the default reason.
        /// </summary>
        None = 0,
        InvalidLicenseContent = 1,
        NotValidYet = 2,
        Expired = 3,
        InvalidCertificate = 4,
        NoRootCA = 5,
        InvalidSignature = 6,
        Usb = 7,
        InternalError = 8,
        Empty = 9,
    }
    
    /// <summary>
    /// Unknown is -1, not 0, so default(ProductCode) and any unset field hold S1_15 rather than
    /// Unknown.
    /// </summary>
    internal enum ProductCode
    {
        
        Unknown = -1,
        
        S1_15 = 0,
        
        S1_20 = 1,
        
        S3_18 = 2,
        
        S3_20 = 3,
        
        S3_30 = 4,
        
        S3_40 = 5,
        
        S3_45 = 6,
        
        S4_22 = 7,
        
        S4_28 = 8,
        
        S4_34 = 9,
        
        S4_40 = 10,
        
        S4_50 = 11,
        
        S4_60 = 12,
        
        /// <summary>
        /// S4_15 takes 13 after S4_60 = 12, so numeric order does not sort the S4 names by their
        /// second number.
        /// </summary>
        S4_15 = 13,
        
        PE1_7 = 14,
        
        PE1_10 = 15,
        
        PE1_15 = 16,
        
        PE1_20 = 17,
        
        PE1_25 = 18,
        
        PE1_30 = 19,
        
        /// <summary>
        /// PE1_35 = 20 is the last value before a gap: 21 to 75 have no member, and Enum.IsDefined
        /// returns false for them.
        /// </summary>
        PE1_35 = 20,
        
        P5_12 = 76,
        
        /// <summary>
        /// P5_12 is 76 and P5_18 is 78, so 77 has no member either.
        /// </summary>
        P5_18 = 78,
        
        P5_20 = 79,
        
        P5_25 = 80,
        
        P5_30 = 81,
        
        P5_32 = 82,
        
        P5_35 = 83,
        
        P5_40 = 84,
        
        P5_70 = 85,
        
        P5_80 = 86,
        
        P5_90 = 87,
        
        P5_100 = 88,
        
        /// <summary>
        /// P5_105 = 89 is the highest code.
        /// </summary>
        P5_105 = 89,
        
    }
    
    /// <summary>
    /// Represents a role of a user. Each account is gonna have one and only one role; 
    /// </summary>
    internal enum UserRole
    {
        
        /// <summary>
        /// Customer = 0 is the role an unset UserRole holds.
        /// </summary>
        Customer = 0,
        
        Expert = 1,
        
        Service = 2,
        
        Developer = 3,
        
    }
    
    /// <summary>
    /// Numbering starts at Sunday = 0, as System.DayOfWeek does, so a cast between the two keeps
    /// the day, e.g. Weekdays.Friday (5) casts to DayOfWeek.Friday.
    /// </summary>
    internal enum Weekdays
    {
        
        Sunday = 0,
        
        Monday = 1,
        
        Tuesday = 2,
        
        Wednesday = 3,
        
        Thursday = 4,
        
        Friday = 5,
        
        Saturday = 6,
        
    }
    
	
}
