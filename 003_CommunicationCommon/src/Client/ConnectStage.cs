namespace Communication.Common.Client
{
    /// <summary>
    /// Listed in the order of the connect progression.
    /// </summary>
    public enum ConnectStage
    {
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
        WaitingForCustomerAndBoilerInformation
    }
}
