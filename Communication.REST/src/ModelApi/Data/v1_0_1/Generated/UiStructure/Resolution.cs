using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
#pragma warning disable // Disable all warnings

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Resolution
    {
        [JsonProperty("_Id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("ErrorReason", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string ErrorReason { get; set; }

        [JsonProperty("ErrorSolution", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public string ErrorSolution { get; set; }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static Resolution FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Resolution>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
