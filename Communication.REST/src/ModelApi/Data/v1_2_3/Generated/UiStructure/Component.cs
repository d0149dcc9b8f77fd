namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure
{
    #pragma warning disable // Disable all warnings

    using System = global::System;
    
    
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Component 
    {
        [Newtonsoft.Json.JsonPropertyAttribute("_Id", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string _Id { get; set; } = default!;
    
        [Newtonsoft.Json.JsonPropertyAttribute("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string? _Type { get; set; }
    
        [Newtonsoft.Json.JsonPropertyAttribute("Type", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Type { get; set; } = default!;
    
        [Newtonsoft.Json.JsonPropertyAttribute("Configurations", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<Configuration> Configurations { get; set; } = new System.Collections.ObjectModel.Collection<Configuration>();
    
        [Newtonsoft.Json.JsonPropertyAttribute("ComponentIndex", Required = Newtonsoft.Json.Required.Always)]
        public int ComponentIndex { get; set; } = default!;
    
        [Newtonsoft.Json.JsonPropertyAttribute("ComponentMenu", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Submenu? ComponentMenu { get; set; }
    
        [Newtonsoft.Json.JsonPropertyAttribute("ValuesMetadata", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<ValueMetadata> ValuesMetadata { get; set; } = new System.Collections.ObjectModel.Collection<ValueMetadata>();
    
        [Newtonsoft.Json.JsonPropertyAttribute("ReadPermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ComponentReadPermission? ReadPermission { get; set; }
    
        [Newtonsoft.Json.JsonPropertyAttribute("WritePermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ComponentWritePermission? WritePermission { get; set; }
    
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
        public static Component? FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Component>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
    
}

#pragma warning restore  // Enable all warnings
