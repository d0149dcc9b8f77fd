namespace Facility.Db.Client.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.1.0 (NJsonSchema v11.5.1.0 (Newtonsoft.Json v13.0.0.0))")]
public record MetaData
{
    [System.Text.Json.Serialization.JsonConstructor]
    public MetaData(string contentId, ContentTypeEnum contentType, long createdUnixMs, CustomerInfo customerInfo, FacilityInfo facilityInfo, string filename, JobInfo jobInfo, CustomerInfo partnerInfo)
    {
        ContentId = contentId;
        ContentType = contentType;
        JobInfo = jobInfo;
        FacilityInfo = facilityInfo;
        CustomerInfo = customerInfo;
        PartnerInfo = partnerInfo;
        Filename = filename;
        CreatedUnixMs = createdUnixMs;
    }

    [System.Text.Json.Serialization.JsonPropertyName("contentId")]
    public string ContentId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("contentType")]
    public ContentTypeEnum ContentType { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("jobInfo")]
    public JobInfo JobInfo { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("facilityInfo")]
    [System.ComponentModel.DataAnnotations.Required]
    public FacilityInfo FacilityInfo { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("customerInfo")]
    public CustomerInfo CustomerInfo { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("partnerInfo")]
    public CustomerInfo PartnerInfo { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("filename")]
    public string Filename { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("createdUnixMs")]
    public long CreatedUnixMs { get; init; }

    /// <summary>
    /// Returns the current object as a Json-formatted string.
    /// </summary>
    /// <returns>Json string.</returns>
    public string ToJson()
    {
        System.Text.Json.JsonSerializerOptions toJsonSettings = new System.Text.Json.JsonSerializerOptions();
        return System.Text.Json.JsonSerializer.Serialize(this, toJsonSettings);
    }

    /// <summary>
    /// Converts a Json-formatted string to an instance of the current object.
    /// </summary>
    /// <param name="data">Json string.</param>
    /// <returns>MetaData object.</returns>
    /// <exception cref="System.Text.Json.JsonException">The value of the Json data cannot be converted.</exception>
    public static MetaData FromJson(string data)
    {
        System.Text.Json.JsonSerializerOptions fromJsonSettings = new System.Text.Json.JsonSerializerOptions();
        return System.Text.Json.JsonSerializer.Deserialize<MetaData>(data, fromJsonSettings);
    }
}
