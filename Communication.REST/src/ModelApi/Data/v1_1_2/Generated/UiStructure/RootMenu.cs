namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.UiStructure {
    using System = global::System;
    
    
    /// <summary>
    /// Root Menu item
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class RootMenu {
        
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        /// <summary>
        /// Type od root menu item. Must be alwaysed "menu"
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Type { get; set; }
        
        /// <summary>
        /// ID to translate lable, with Id prefix of "UserView"
        /// </summary>
        [Newtonsoft.Json.JsonProperty("TextId", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string TextId { get; set; }
        
        /// <summary>
        /// Access level of the current root menu item
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ReadPermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public RootMenuReadPermission ReadPermission { get; set; }
        
        [Newtonsoft.Json.JsonProperty("Submenus", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<Submenu> Submenus { get; set; } = new System.Collections.ObjectModel.Collection<Submenu>();
        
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
        
        public static RootMenu FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<RootMenu>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
