using Facility.Db.Client.Api;

namespace Facility.Db.Client.Queue;

/// <summary>
/// Parameters of <see cref="FdbRequestType.PutContent"/>, stored as JSON in <see cref="SerializedRequest.RequestParameters"/>.
/// </summary>
internal class PutContentParameters
{
    public string Filename { get; set; }

    public byte[] FileContent { get; set; }

    public ContentType ContentType { get; set; }

    public MetaData MetaData { get; set; }
}

/// <summary>
/// Parameters of <see cref="FdbRequestType.PutLegacyIbn"/> and <see cref="FdbRequestType.PutLegacyErrorLogs"/>.
/// </summary>
internal class PutLegacyContentParameters
{
    public string Filename { get; set; }

    public byte[] FileContent { get; set; }
}

/// <summary>
/// Parameters of <see cref="FdbRequestType.RequestLastLegacyIbn"/>.
/// </summary>
internal class RequestLastIbnParameters
{
    public string CustomerId { get; set; }

    public string? FacilityId { get; set; }
}
