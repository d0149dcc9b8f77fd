namespace Facility.Db.Client.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.1.0 (NJsonSchema v11.5.1.0 (Newtonsoft.Json v13.0.0.0))")]
public record JobInfo
{
    [System.Text.Json.Serialization.JsonConstructor]
    public JobInfo(string certificateSerial, string issuerId, string issuerName, IssuerType issuerType, string jobId)
    {
        IssuerType = issuerType;
        JobId = jobId;
        IssuerId = issuerId;
        IssuerName = issuerName;
        CertificateSerial = certificateSerial;
    }

    [System.Text.Json.Serialization.JsonPropertyName("issuerType")]
    public IssuerType IssuerType { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("jobId")]
    public string JobId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("issuerId")]
    public string IssuerId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("issuerName")]
    public string IssuerName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("certificateSerial")]
    public string CertificateSerial { get; init; }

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
    /// <returns>JobInfo object.</returns>
    /// <exception cref="System.Text.Json.JsonException">The value of the Json data cannot be converted.</exception>
    public static JobInfo FromJson(string data)
    {
        System.Text.Json.JsonSerializerOptions fromJsonSettings = new System.Text.Json.JsonSerializerOptions();
        return System.Text.Json.JsonSerializer.Deserialize<JobInfo>(data, fromJsonSettings);
    }
}
