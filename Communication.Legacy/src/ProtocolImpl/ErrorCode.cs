namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// Success is 0, so a default-initialised ErrorCode reads as success; callers must check the reply
/// only when the code is Success.
/// </summary>
internal enum ErrorCode
{
    /// <summary>
    /// This IS NOT AN ERROR!
    /// </summary>
    /// <remarks>Success is the default "error code" if no error occurred...</remarks>
    Success = 0,
    Ok = Success,
    FormatError = 1,
    FormatErrorRequest = 2,
    ChecksumError = 3,
    Timeout = 4,
    Cancellation = 5,
    /// <summary>
    /// Used when a list or stream ended before the expected data; see doExpectEarlyEndErrorCode.
    /// </summary>
    EarlyEnd = 6,
    UnknownError = 7,
    NotSupported = 8,
    ValidationFailed = 9
}
