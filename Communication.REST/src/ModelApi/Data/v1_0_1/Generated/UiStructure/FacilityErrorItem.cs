namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class FacilityErrorItem
    {
        [Newtonsoft.Json.JsonProperty("_Id", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [Newtonsoft.Json.JsonProperty("_Type", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [Newtonsoft.Json.JsonProperty("OccurredTimestamp", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public System.DateTimeOffset OccurredTimestamp { get; set; }

        [Newtonsoft.Json.JsonProperty("Severity", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public FacilityErrorItemSeverity Severity { get; set; }

        [Newtonsoft.Json.JsonProperty("State", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public FacilityErrorItemState State { get; set; }

        [Newtonsoft.Json.JsonProperty("Acknowledged", Required = Newtonsoft.Json.Required.Always)]
        public bool Acknowledged { get; set; }

        [Newtonsoft.Json.JsonProperty("TextId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string TextId { get; set; }

        [Newtonsoft.Json.JsonProperty("Resolutions", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<Resolution> Resolutions { get; set; }

        [Newtonsoft.Json.JsonProperty("FullQualifiedTextId", Required = Newtonsoft.Json.Required.Always)]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string FullQualifiedTextId { get; set; }


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static FacilityErrorItem FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<FacilityErrorItem>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
