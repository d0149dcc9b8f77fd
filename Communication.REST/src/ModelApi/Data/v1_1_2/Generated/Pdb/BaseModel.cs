/*
 * Base for PDB models: gives each model an "_Id" and a computed "_Type", turns it into a JObject
 * with one shared indented serializer, and reads JSON back through BaseModelJsonConverter, which
 * uses "_Type" to choose the concrete class.
 */
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb
{
    using Communication.REST.ModelApi.Data.Shared;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Runtime.CompilerServices;

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class BaseModel : IBaseModel
    {
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings { Formatting = Formatting.Indented };
        private static readonly JsonSerializer JSON_SERIALIZER = JsonSerializer.CreateDefault(SERIALIZER_SETTINGS);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual JObject ToJObject() => JObject.FromObject(this, JSON_SERIALIZER);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IBaseModel FromJson(JObject json) => ((JToken)json)?.ToObject<BaseModel>(JSON_SERIALIZER);

        [JsonProperty("_Id", Order = -3)]
        public string Id { get; set; }

        /// <summary>
        /// Read-only runtime class name; BaseModelJsonConverter matches it on read, so stored JSON
        /// must carry the exact class name.
        /// </summary>
        [JsonProperty("_Type", Order = -2)]
        public string Type => GetType().Name;
    }
}
