namespace Communication.Common.Client
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
        ConnectedUnstable,
        Connecting
    }
}
