namespace Communication.Common.Client
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
        ConnectedUnstable,
        Connecting,

        // Name the REST client uses
        BadQuality = ConnectedUnstable
    }
}
