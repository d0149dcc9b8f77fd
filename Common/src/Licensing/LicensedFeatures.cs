namespace Common.Licensing;

/// <summary>
/// The features a licence can unlock. The <c>Allow…</c> names are the same features under the names the feature
/// flags use.
/// </summary>
public enum LicensedFeatures
{
    MultiSession,
    Trending,
    TrendingFull,
    Scheme,
    NotificationMail,
    SystemConfigurationGet,
    SystemConfigurationReSet,
    SystemConfigurationFdbApiSend,
    SystemConfigurationFdbApiRequestLast,
    OpcuAsRead,
    OpcuAsWrite,
    ServiceAccess,
    FaultAcknowledge,
    ReSetCounters,
    ForceIOs,
    KeepLogon,
    HistoryView,

    AllowGetSystemConfiguration = SystemConfigurationGet,
    AllowResetSystemConfiguration = SystemConfigurationReSet,
    AllowSendFdbWorkpieceFromVisualization = SystemConfigurationFdbApiSend,
    AllowFdbRequestLastWorkpiece = SystemConfigurationFdbApiRequestLast,
    AllowOpcUaRead = OpcuAsRead,
    AllowOpcUaWrite = OpcuAsWrite,
    AllowServiceAccess = ServiceAccess,
    AllowAcknowledgeFault = FaultAcknowledge,
    AllowDeleteCounters = ReSetCounters,
    AllowForceIOs = ForceIOs,
    AllowKeepSessionActive = KeepLogon
}
