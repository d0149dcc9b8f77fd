namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.UiStructure {
    using System = global::System;
    
    
    /// <summary>
    /// One Configuration Entry
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class ComponentStructureConfigurationEntry {
        
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        /// <summary>
        /// const FacilityConfigurationEntry
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Type", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Type { get; set; }
        
        /// <summary>
        /// const for example APO_TFuelFuel
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ComponentType", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ComponentType { get; set; }
        
        [Newtonsoft.Json.JsonProperty("SubComponents", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<ComponentStructureConfigurationEntry> SubComponents { get; set; }
        
        [Newtonsoft.Json.JsonProperty("Values", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<ValueRefMenu> Values { get; set; }
        
        [Newtonsoft.Json.JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties {
            get {
                return _additionalProperties;
            }
            set {
                _additionalProperties = value;
            }
        }
        
        public string ToJson() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
        
        public static ComponentStructureConfigurationEntry FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ComponentStructureConfigurationEntry>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
