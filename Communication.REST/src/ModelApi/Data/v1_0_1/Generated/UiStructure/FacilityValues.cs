namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class FacilityValues
    {
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [Newtonsoft.Json.JsonProperty("Values", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.ICollection<ValueItem> Values { get; set; } = new System.Collections.ObjectModel.Collection<ValueItem>();


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static FacilityValues FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<FacilityValues>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
