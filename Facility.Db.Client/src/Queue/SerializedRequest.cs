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

/// <summary>
/// A request as the <see cref="RequestQueue"/> stores it: type, status, the credentials it is sent with and its
/// parameters as JSON.
/// </summary>
public class SerializedRequest
{
    /// <summary>
    /// The id in the queue's database; 0 until the request is enqueued.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Tells the request apart while <see cref="Id"/> is still 0.
    /// </summary>
    public int HashCode { get; set; } = Guid.NewGuid().GetHashCode();

    public FdbRequestType RequestType { get; set; }

    public FdbRequestStatus Status { get; set; }

    public DateTimeOffset EnqueuedTimestamp { get; set; }

    public DateTimeOffset LastTryTimestamp { get; set; }

    public byte[]? ClientCertificatePfx { get; set; }

    public Api.LegacyClientInfo? LegacyClientInfo { get; set; }

    public string RequestParameters { get; set; }

    public Communication.Common.Data.Text.ITextId? LocalizedMessage { get; set; }
}
