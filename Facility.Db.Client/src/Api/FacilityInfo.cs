namespace Facility.Db.Client.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.1.0 (NJsonSchema v11.5.1.0 (Newtonsoft.Json v13.0.0.0))")]
public record FacilityInfo
{
    [System.Text.Json.Serialization.JsonConstructor]
    public FacilityInfo(string boilerPowerType, string boilerType, string facilityId, string belsaviaId, int? hardwareVersion, DisplayInfo installedKbg, System.Collections.Generic.ICollection<DisplayInfo> installedRbgs, bool? isConnectEnabled, bool? isOtaEnabled, string productCode, string softwareVersion)
    {
        FacilityId = facilityId;
        SoftwareVersion = softwareVersion;
        BelsaviaId = belsaviaId;
        HardwareVersion = hardwareVersion;
        ProductCode = productCode;
        BoilerType = boilerType;
        BoilerPowerType = boilerPowerType;
        IsOtaEnabled = isOtaEnabled;
        IsConnectEnabled = isConnectEnabled;
        InstalledKbg = installedKbg;
        InstalledRbgs = installedRbgs;
    }

    [System.Text.Json.Serialization.JsonPropertyName("facilityId")]
    public string FacilityId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("softwareVersion")]
    public string SoftwareVersion { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("belsaviaId")]
    public string BelsaviaId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("hardwareVersion")]
    public int? HardwareVersion { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("productCode")]
    public string ProductCode { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("boilerType")]
    public string BoilerType { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("boilerPowerType")]
    public string BoilerPowerType { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("isOtaEnabled")]
    public bool? IsOtaEnabled { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("isConnectEnabled")]
    public bool? IsConnectEnabled { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("installedKbg")]
    public DisplayInfo InstalledKbg { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("installedRbgs")]
    public System.Collections.Generic.ICollection<DisplayInfo> InstalledRbgs { get; init; }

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
    /// <returns>FacilityInfo object.</returns>
    /// <exception cref="System.Text.Json.JsonException">The value of the Json data cannot be converted.</exception>
    public static FacilityInfo FromJson(string data)
    {
        System.Text.Json.JsonSerializerOptions fromJsonSettings = new System.Text.Json.JsonSerializerOptions();
        return System.Text.Json.JsonSerializer.Deserialize<FacilityInfo>(data, fromJsonSettings);
    }
}
