namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.UiStructure {
    using System = global::System;
    
    
    /// <summary>
    /// Item type which holds the information if there is an error or not
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class FacilityErrorItem {
        
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        /// <summary>
        /// Last timestamp the error occured
        /// </summary>
        [Newtonsoft.Json.JsonProperty("OccurredTimestamp", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.DateTimeOffset OccurredTimestamp { get; set; }
        
        /// <summary>
        /// Severity of the occurred error
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Severity", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public FacilityErrorItemSeverity Severity { get; set; }
        
        /// <summary>
        /// Last state of an occurred error in time
        /// </summary>
        [Newtonsoft.Json.JsonProperty("State", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public FacilityErrorItemState State { get; set; }
        
        /// <summary>
        /// Whether an error item is acknowledged by the user
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Acknowledged", Required = Newtonsoft.Json.Required.Always)]
        public bool Acknowledged { get; set; }
        
        [Newtonsoft.Json.JsonProperty("TextId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string TextId { get; set; }
        
        [Newtonsoft.Json.JsonProperty("Resolutions", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<Resolution> Resolutions { get; set; }
        
        /// <summary>
        /// an unquie ID for diagnostics that can contain full scope
        /// </summary>
        [Newtonsoft.Json.JsonProperty("FullQualifiedTextId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string FullQualifiedTextId { get; set; }
        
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
        
        public static FacilityErrorItem FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<FacilityErrorItem>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
