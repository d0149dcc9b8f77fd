/*
 * Numbers the commands that can be issued. They cover licensing and user roles, display and
 * network configuration, facility data, error lists and history, USB import, export and logging,
 * updates, configurator steps, users and default values. Every member has an explicit value,
 * running from 0 to 63 without gaps. Because the numbers are explicit, moving a member does not
 * change its value. Editing a number, however, changes what any code that stores or compares the
 * integer sees.
 */
namespace Communication.REST.ModelApi.Protocol.Shared
{
    internal enum ModelApiCommand
    {
        /// <summary>
        /// RequestLicenseRole is explicitly 0. The default value of an unset ModelApiCommand is
        /// therefore this real command, not a separate undefined marker like the Undefined member
        /// of ResultCode.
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

        GetUsers = 41,

        GetConnectUser = 42,

        SetConnectUser = 43,

        BootInactiveSystem = 44,

        GetComponentIndices = 45,

        GetOtaUpdateInfo = 46,

        ResetForcedIos = 47,
        
        RemoveDisplayConfiguration = 48,
        
        GetDisplayConfiguration = 49,
        
        SetDisplayConfiguration = 50,
        
        ValidateLicenseFile = 51,
        
        LogoutLicenseUser = 52,
        
        DeleteFacilityData = 53,

        LoadDefaultValuesOfComponent = 54,

        LoadDefaultValuesOfAllComponents = 55,

        LoadMaterialDefaultValues = 56,

        ChangeUserRoleWithLicense = 57,

        ChangeUserRoleWithLicenseFromUsb = 58,

        ValidateLicenseFileFromUsb = 59,

        ChangeUserRoleWhenLoggedInWithLicense = 60,
        
        AddDisplayConfiguration = 61,
        
        SetEmvTestScenario = 62,
        
        /// <summary>
        /// SetNTP holds the highest value, 63, so the next free number that keeps the sequence
        /// gap-free is 64.
        /// </summary>
        SetNTP = 63
    }
}
