using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
#pragma warning disable // Disable all warnings

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Point
    {
        [JsonProperty("_Id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("X", Required = Required.Always)]
        public double X { get; set; }

        [JsonProperty("Y", Required = Required.Always)]
        public double Y { get; set; }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static Point FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Point>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
