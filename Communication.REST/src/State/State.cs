namespace Communication.REST.State
{
    /// <summary>
    /// States of a session. Declared inside the namespace of the same name, so that <c>State</c>
    /// names this type in the state machine's files.
    /// </summary>
    internal enum State
    {
        InitialConnect,
        Connected,
        Reconnect,
        ConfigurationChanging,
        Closed
    }
}
