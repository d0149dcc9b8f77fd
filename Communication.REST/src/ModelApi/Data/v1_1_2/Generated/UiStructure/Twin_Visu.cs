namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.UiStructure {
    using System = global::System;
    
    
    /// <summary>
    /// visu twin
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Twin_Visu {
        
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        /// <summary>
        /// Timestamp of the last time a value was changed in this twin
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Timestamp", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.DateTimeOffset Timestamp { get; set; }
        
        [Newtonsoft.Json.JsonProperty("FacilityValues", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public FacilityValues FacilityValues { get; set; } = new FacilityValues();
        
        [Newtonsoft.Json.JsonProperty("FacilityErrors", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public FacilityErrors FacilityErrors { get; set; } = new FacilityErrors();
        
        [Newtonsoft.Json.JsonProperty("FacilityConfiguration", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public FacilityConfiguration FacilityConfiguration { get; set; }
        
        [Newtonsoft.Json.JsonProperty("FacilityMenu", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RootMenu FacilityMenu { get; set; }
        
        [Newtonsoft.Json.JsonProperty("FacilityHardwareConfiguration", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public FacilityConfiguration FacilityHardwareConfiguration { get; set; }
        
        [Newtonsoft.Json.JsonProperty("FacilityHardwareValues", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public FacilityValues FacilityHardwareValues { get; set; }
        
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
        
        public static Twin_Visu FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Twin_Visu>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
