namespace Communication.REST.ModelApi.Protocol.Shared.Dto
{
    /// <summary>
    /// Values are implicit and start at 0, so default(ResultCode) is Undefined and never Success.
    /// </summary>
    internal enum ResultCode
    {
        Undefined, //Used if this enum value has not been set or verified

        Success,

        Failure,

        NotReady,

        BadRequest,

        Unauthorized,
        Forbidden,
        NotFound,
        Timeout,
        Locked,
        InternalError,
        NotImplemented
    }
}
