namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.UiStructure {
    using System = global::System;
    
    
    /// <summary>
    /// Resolution of an error to show to the user
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Resolution {
        
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        /// <summary>
        /// Reason what caused the error
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ErrorReason", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ErrorReason { get; set; }
        
        /// <summary>
        /// Solution whitch action user has to perform to fix the issue
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ErrorSolution", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string ErrorSolution { get; set; }
        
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
        
        public static Resolution FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Resolution>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
