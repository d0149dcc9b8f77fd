using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.UiStructure
{
    #pragma warning disable // Disable all warnings

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Component
    {
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.AllowNull)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string _Id { get; set; }

        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [Newtonsoft.Json.JsonProperty("Type", Required = Newtonsoft.Json.Required.AllowNull)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty("ComponentIndex", Required = Newtonsoft.Json.Required.AllowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int ComponentIndex { get; set; }

        [Newtonsoft.Json.JsonProperty("ComponentMenu", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public Submenu ComponentMenu { get; set; }

        [Newtonsoft.Json.JsonProperty("ReadPermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ComponentReadPermission ReadPermission { get; set; }

        [Newtonsoft.Json.JsonProperty("WritePermission", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ComponentWritePermission WritePermission { get; set; }


        [Newtonsoft.Json.JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties; }
            set { _additionalProperties = value; }
        }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static Component FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Component>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }

        [Newtonsoft.Json.JsonProperty("Configurations", Required = Newtonsoft.Json.Required.AllowNull)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<Configuration> Configurations { get; set; } = new System.Collections.ObjectModel.Collection<Configuration>();

        [Newtonsoft.Json.JsonProperty("ValuesMetadata", Required = Newtonsoft.Json.Required.AllowNull)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<ValueMetadata> ValuesMetadata { get; set; } = new System.Collections.ObjectModel.Collection<ValueMetadata>();

        private IDictionary<string, object> _additionalProperties = new Dictionary<string, object>();
    }
}
