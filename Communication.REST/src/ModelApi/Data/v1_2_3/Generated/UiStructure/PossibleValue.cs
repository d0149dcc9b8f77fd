namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure
{
    #pragma warning disable // Disable all warnings

    using System = global::System;
    
    
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class PossibleValue 
    {
        [Newtonsoft.Json.JsonPropertyAttribute("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? _Id { get; set; }
    
        [Newtonsoft.Json.JsonPropertyAttribute("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? _Type { get; set; }
    
        [Newtonsoft.Json.JsonPropertyAttribute("Value", Required = Newtonsoft.Json.Required.Always)]
        public int Value { get; set; } = default!;
    
        [Newtonsoft.Json.JsonPropertyAttribute("TextId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string TextId { get; set; } = default!;
    
        [Newtonsoft.Json.JsonPropertyAttribute("WritePermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PossibleValueWritePermission? WritePermission { get; set; }
    
        [Newtonsoft.Json.JsonPropertyAttribute("IconId", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? IconId { get; set; }
    
        private System.Collections.Generic.IDictionary<string, object?> _additionalProperties = new System.Collections.Generic.Dictionary<string, object?>();
    
        [Newtonsoft.Json.JsonExtensionDataAttribute]
        public System.Collections.Generic.IDictionary<string, object?> AdditionalProperties
        {
            get { return _additionalProperties; }
            set { _additionalProperties = value; }
        }
        /// <exception cref="Newtonsoft.Json.JsonException">A JSON error occurred.</exception>
        /// <returns>The object as a string.</returns>
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
    
        /// <exception cref="Newtonsoft.Json.JsonException">A JSON error occurred.</exception>
        public static PossibleValue? FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PossibleValue>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
    
}

#pragma warning restore  // Enable all warnings
