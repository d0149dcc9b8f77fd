/*
 * Keeps the raw JSON of an otherwise unmapped "Ui" type and returns that same object when
 * converted back.
 */
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb {
    using Newtonsoft.Json.Linq;

    internal class SimpleBaseModelJsonDto : BaseModel {
        public JObject Json { get; }

        public SimpleBaseModelJsonDto(JObject json) {
            Json = json;
        }

        public override JObject ToJObject() => Json;

        public string ToJson() => Json.ToString();
    }
}
