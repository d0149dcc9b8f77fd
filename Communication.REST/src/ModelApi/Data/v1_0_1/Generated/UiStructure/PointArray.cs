using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
#pragma warning disable // Disable all warnings

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class PointArray
    {
        [JsonProperty("_Id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("Points", Required = Required.Always)]
        [Required]
        public ICollection<Point> Points { get; set; } = new System.Collections.ObjectModel.Collection<Point>();

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static PointArray FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PointArray>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
