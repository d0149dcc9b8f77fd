using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
#pragma warning disable // Disable all warnings

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    internal class Twin_Visu
    {
        [JsonProperty("_Id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("FacilityValues", Required = Required.Always)]
        [Required]
        public FacilityValues FacilityValues { get; set; } = new FacilityValues();

        [JsonProperty("FacilityErrors", Required = Required.Always)]
        [Required]
        public FacilityErrors FacilityErrors { get; set; } = new FacilityErrors();

        [JsonProperty("Timestamp", Required = Required.Always)]
        [Required(AllowEmptyStrings = true)]
        public DateTimeOffset Timestamp { get; set; }

        [JsonProperty("FacilityConfiguration", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public FacilityConfiguration FacilityConfiguration { get; set; }

        [JsonProperty("FacilityMenu", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public RootMenu FacilityMenu { get; set; }

        [JsonProperty("FacilityHardwareConfiguration", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public FacilityConfiguration FacilityHardwareConfiguration { get; set; }

        [JsonProperty("FacilityHardwareValues", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public FacilityValues FacilityHardwareValues { get; set; }

        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings());
        }

        public static Twin_Visu FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Twin_Visu>(data, new Newtonsoft.Json.JsonSerializerSettings());
        }
    }
}
