namespace Communication.REST.ModelApi.Protocol.Shared.Dto
{
    /// <summary>
    /// Undefined is 0, so an unset field reads as Undefined rather than None.
    /// </summary>
    internal enum ResultType
    {
        Undefined, //Used if this enum value has not been set or verified

        None,

        Info,

        Critical
    }
}
