#nullable disable annotations

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure {
    using global::Newtonsoft.Json;
    using global::System;
    using global::System.Collections.Generic;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class PointOfTime {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Id", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Type", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Hour", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Range(0, 24)]
        public int Hour { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Min", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Range(0, 59)]
        public int Min { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("WDay", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Range(0, 6)]
        public int WDay { get; set; }
        
        [Newtonsoft.Json.JsonExtensionDataAttribute()]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties {
            get {
                return _additionalProperties;
            }
            set {
                _additionalProperties = value;
            }
        }
        
        /// <returns>A JSON representation of this instance.</returns>
        public string ToJson() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
        
        /// <summary>Parses JSON and initializes a new instance of the <see cref="PointOfTime" /> class.</summary>
        public static PointOfTime FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PointOfTime>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure {
    using global::Newtonsoft.Json;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel.DataAnnotations;
    using global::Newtonsoft.Json.Converters;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class FacilityErrorItem {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Id", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Type", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("OccurredTimestamp", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public System.DateTimeOffset OccurredTimestamp { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Severity", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public FacilityErrorItemSeverity Severity { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("State", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public FacilityErrorItemState State { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Acknowledged", Required=Newtonsoft.Json.Required.Always)]
        public bool Acknowledged { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("TextId", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public string TextId { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Resolutions", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<Resolution> Resolutions { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("FullQualifiedTextId", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public string FullQualifiedTextId { get; set; }
        
        [Newtonsoft.Json.JsonExtensionDataAttribute()]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties {
            get {
                return _additionalProperties;
            }
            set {
                _additionalProperties = value;
            }
        }
        
        /// <returns>A JSON representation of this instance.</returns>
        public string ToJson() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
        
        /// <summary>Parses JSON and initializes a new instance of the <see cref="FacilityErrorItem" /> class.</summary>
        public static FacilityErrorItem FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<FacilityErrorItem>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure {
    using global::Newtonsoft.Json;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel.DataAnnotations;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Resolution {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Id", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Type", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("ErrorReason", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public string ErrorReason { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("ErrorSolution", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public string ErrorSolution { get; set; }
        
        [Newtonsoft.Json.JsonExtensionDataAttribute()]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties {
            get {
                return _additionalProperties;
            }
            set {
                _additionalProperties = value;
            }
        }
        
        /// <returns>A JSON representation of this instance.</returns>
        public string ToJson() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
        
        /// <summary>Parses JSON and initializes a new instance of the <see cref="Resolution" /> class.</summary>
        public static Resolution FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Resolution>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure {
    using global::Newtonsoft.Json;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.ComponentModel.DataAnnotations;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class RootMenu {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Id", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Type", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Type", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Type { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("TextId", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string TextId { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("ReadPermission", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public RootMenuReadPermission ReadPermission { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Submenus", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required()]
        public System.Collections.Generic.ICollection<Submenu> Submenus { get; set; } = new System.Collections.ObjectModel.Collection<Submenu>();
        
        [Newtonsoft.Json.JsonExtensionDataAttribute()]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties {
            get {
                return _additionalProperties;
            }
            set {
                _additionalProperties = value;
            }
        }
        
        /// <returns>A JSON representation of this instance.</returns>
        public string ToJson() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
        
        /// <summary>Parses JSON and initializes a new instance of the <see cref="RootMenu" /> class.</summary>
        public static RootMenu FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<RootMenu>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure {
    using global::Newtonsoft.Json;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel.DataAnnotations;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class ComponentStructureConfigurationEntry {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Id", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Type", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Type", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public string Type { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("ComponentType", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public string ComponentType { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("SubComponents", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<ComponentStructureConfigurationEntry> SubComponents { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Values", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<ValueRefMenu> Values { get; set; }
        
        [Newtonsoft.Json.JsonExtensionDataAttribute()]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties {
            get {
                return _additionalProperties;
            }
            set {
                _additionalProperties = value;
            }
        }
        
        /// <returns>A JSON representation of this instance.</returns>
        public string ToJson() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
        
        /// <summary>Parses JSON and initializes a new instance of the <see cref="ComponentStructureConfigurationEntry" /> class.</summary>
        public static ComponentStructureConfigurationEntry FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ComponentStructureConfigurationEntry>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure {
    using global::Newtonsoft.Json;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel.DataAnnotations;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Twin_Visu {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Id", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("_Type", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("Timestamp", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings=true)]
        public System.DateTimeOffset Timestamp { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("FacilityConfiguration", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public FacilityConfiguration FacilityConfiguration { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("FacilityValues", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required()]
        public FacilityValues FacilityValues { get; set; } = new FacilityValues();
        
        [Newtonsoft.Json.JsonPropertyAttribute("FacilityMenu", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public RootMenu FacilityMenu { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("FacilityErrors", Required=Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required()]
        public FacilityErrors FacilityErrors { get; set; } = new FacilityErrors();
        
        [Newtonsoft.Json.JsonPropertyAttribute("FacilityHardwareConfiguration", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public FacilityConfiguration FacilityHardwareConfiguration { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("FacilityHardwareValues", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public FacilityValues FacilityHardwareValues { get; set; }
        
        [Newtonsoft.Json.JsonExtensionDataAttribute()]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties {
            get {
                return _additionalProperties;
            }
            set {
                _additionalProperties = value;
            }
        }
        
        /// <returns>A JSON representation of this instance.</returns>
        public string ToJson() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
        
        /// <summary>Parses JSON and initializes a new instance of the <see cref="Twin_Visu" /> class.</summary>
        public static Twin_Visu FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Twin_Visu>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure {
    using global::Newtonsoft.Json;
    using global::System;
    using global::System.Collections.Generic;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Anonymous {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties = new System.Collections.Generic.Dictionary<string, object>();
        
        [Newtonsoft.Json.JsonPropertyAttribute("FullName", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string FullName { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("ValueCategory", Required=Newtonsoft.Json.Required.Always)]
        public ValueCategory ValueCategory { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("ReadPermission", Required=Newtonsoft.Json.Required.Always)]
        public ReadPermission ReadPermission { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("WritePermission", Required=Newtonsoft.Json.Required.Always)]
        public WritePermission WritePermission { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("InfoTextId", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string InfoTextId { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("HelpTextId", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string HelpTextId { get; set; }
        
        [Newtonsoft.Json.JsonPropertyAttribute("LogLevel", Required=Newtonsoft.Json.Required.DisallowNull, NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public LogLevel LogLevel { get; set; }
        
        [Newtonsoft.Json.JsonExtensionDataAttribute()]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties {
            get {
                return _additionalProperties;
            }
            set {
                _additionalProperties = value;
            }
        }
        
        /// <returns>A JSON representation of this instance.</returns>
        public string ToJson() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }
        
        /// <summary>Parses JSON and initializes a new instance of the <see cref="Anonymous" /> class.</summary>
        public static Anonymous FromJson(string data) {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Anonymous>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}

#pragma warning restore
