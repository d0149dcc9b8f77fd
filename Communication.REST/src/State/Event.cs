namespace Communication.REST.State
{
    /// <summary>
    /// Events the <see cref="SessionManager"/> queues; with the current state they select the next state.
    /// </summary>
    internal enum Event
    {
        CloseRequested,
        ConfigurationInvalid,
        ConfigurationReloaded,
        RestApiAuthError,
        RestApiRepeatedTimeouts,
        StateTransitionError,
        WebsocketConnected,
        WebsocketInterrupted
    }
}
