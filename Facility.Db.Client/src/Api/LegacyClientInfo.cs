namespace Facility.Db.Client.Api;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.1.0 (NJsonSchema v11.5.1.0 (Newtonsoft.Json v13.0.0.0))")]
public record LegacyClientInfo
{
    [System.Text.Json.Serialization.JsonConstructor]
    public LegacyClientInfo(string firstName, string id, string lastName)
    {
        FirstName = firstName;
        LastName = lastName;
        Id = id;
    }

    [System.Text.Json.Serialization.JsonPropertyName("firstName")]
    public string FirstName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("lastName")]
    public string LastName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; init; }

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
    /// <returns>LegacyClientInfo object.</returns>
    /// <exception cref="System.Text.Json.JsonException">The value of the Json data cannot be converted.</exception>
    public static LegacyClientInfo FromJson(string data)
    {
        System.Text.Json.JsonSerializerOptions fromJsonSettings = new System.Text.Json.JsonSerializerOptions();
        return System.Text.Json.JsonSerializer.Deserialize<LegacyClientInfo>(data, fromJsonSettings);
    }
}
