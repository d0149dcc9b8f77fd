using System;

namespace Facility.Db.Client.Queue;

/// <summary>
/// Type of the <see cref="SerializedRequest"/>, used for side-specific handling in <see cref="RequestQueue"/>.
/// </summary>
public enum FdbRequestType
{
    /// <summary>
    /// Unknown is the zero value, so an unset type reads as Unknown.
    /// </summary>
    Unknown,
    PutContent,
    PutLegacyErrorLogs,
    PutLegacyIbn,
    RequestLastLegacyIbn,
}

/// <summary>
/// Status of the  <see cref="SerializedRequest"/>, used for status handling in <see cref="RequestQueue"/>.
/// </summary>
public enum FdbRequestStatus
{
    /// <summary>
    /// Pending is the zero value, which is the status the processor picks up.
    /// </summary>
    Pending,
    InProgress,
    Completed,
    Failed,
    Cancelled,
}
