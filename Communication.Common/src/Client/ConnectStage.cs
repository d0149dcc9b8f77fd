/*
 * The stages of connecting to a controller: opening the connection, authenticating, checking time,
 * loading data, pairing and finishing. Aliases cover the names the clients and the app use.
 */
namespace Communication.Common.Client
{
    public enum ConnectStage
    {
        /// <summary>
        /// Numbered implicitly from 0 in declaration order up to FinishingConnection = 15.
        /// Inserting a stage shifts every later value, and the aliases follow their targets.
        /// </summary>
        Connecting,
        LoadInitialData,
        Authenticate,
        CheckingTime,
        SynchronizeTime,
        LoadMenu,
        LoadValueInformation,
        ProcessingData,
        LoadValues,
        LoadLanguageFile,
        LoadLogs,
        Pair,
        PairWaitingForConfirmation,
        WaitingForCustomerAndBoilerInformation,
        CheckingIfControllerIdIsAllowed,
        FinishingConnection,

        // Names the clients and the app use for the stages above
        Idle = Connecting,
        /// <summary>
        /// Several aliases point to one stage. For example, Idle, Start, Started, Connect,
        /// ConnectDevice and ConnectToDevice are all Connecting (0), so a value alone does not tell
        /// which name was used.
        /// </summary>
        Start = Connecting,
        Started = Connecting,
        Connect = Connecting,
        ConnectDevice = Connecting,
        ConnectToDevice = Connecting,
        LoadGeneralData = LoadInitialData,
        GetBasicBoilerInformation = LoadInitialData,
        InitialApiCommunication = LoadInitialData,
        ClientAuthentication = Authenticate,
        CheckTime = CheckingTime,
        LoginCheckTime = CheckingTime,
        SyncTime = SynchronizeTime,
        LoginSyncTime = SynchronizeTime,
        TimeSynchronization = SynchronizeTime,
        LoadUserData = LoadMenu,
        LoadUiStructure = LoadMenu,
        ReadValueInfos = LoadValueInformation,
        ExecuteUpdates = ProcessingData,
        LoadBoilerInformation = ProcessingData,
        ReadValueData = LoadValues,
        ReadLanguageFile = LoadLanguageFile,
        LoadingLanguageFile = LoadLanguageFile,
        LoadErrorLogs = LoadLogs,
        ReadPairOperationId = Pair,
        ClientPairingStart = Pair,
        ReadFinalLicense = PairWaitingForConfirmation,
        ClientPairingPerform = PairWaitingForConfirmation,
        TransmitUniqueDeviceIds = WaitingForCustomerAndBoilerInformation,
        FinishConnectProcess = FinishingConnection
    }
}
