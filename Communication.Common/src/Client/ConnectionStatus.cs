namespace Communication.Common.Client
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
        ConnectedUnstable,
        Connecting,

        // Name the REST client uses
        BadQuality = ConnectedUnstable,

        // Names the app's trend recording uses for a connection that is gone
        Lost = Disconnected,
        Offline = Disconnected,

        /// <summary>
        /// A demo connection without a controller; no client raises it yet.
        /// </summary>
        DemoMode = 4
    }
}
