using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class CustomerData : BaseModel
    {
        [JsonProperty("CustomerId", Required = Required.Always)]
        public string CustomerId { get; set; }
    }
}
