using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
#pragma warning disable // Disable all warnings

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class RootMenu
    {
        [JsonProperty("_Id", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("Submenus", Required = Required.Always)]
        [Required]
        public ICollection<Submenu> Submenus { get; set; } = new System.Collections.ObjectModel.Collection<Submenu>();

        [JsonProperty("Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("TextId", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string TextId { get; set; }

        [JsonProperty("ReadPermission", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public RootMenuReadPermission ReadPermission { get; set; }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static RootMenu FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<RootMenu>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
