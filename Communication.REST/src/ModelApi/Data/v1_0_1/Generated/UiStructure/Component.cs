namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Component
    {
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string _Id { get; set; }

        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [Newtonsoft.Json.JsonProperty("Type", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty("ComponentIndex", Required = Newtonsoft.Json.Required.Always)]
        public int ComponentIndex { get; set; }

        [Newtonsoft.Json.JsonProperty("ComponentMenu", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Submenu ComponentMenu { get; set; }

        [Newtonsoft.Json.JsonProperty("Configurations", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<Configuration> Configurations { get; set; } = new System.Collections.ObjectModel.Collection<Configuration>();

        [Newtonsoft.Json.JsonProperty("ReadPermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ComponentReadPermission ReadPermission { get; set; }

        [Newtonsoft.Json.JsonProperty("ValuesMetadata", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<ValueMetadata> ValuesMetadata { get; set; } = new System.Collections.ObjectModel.Collection<ValueMetadata>();

        [Newtonsoft.Json.JsonProperty("WritePermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ComponentWritePermission WritePermission { get; set; }


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static Component FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Component>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
