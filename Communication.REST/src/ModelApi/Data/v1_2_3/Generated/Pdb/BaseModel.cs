/*
 * Converts model objects to and from Newtonsoft JObject trees through one indented serializer that
 * the static constructor builds once and both conversion methods share. The output always starts
 * with "_Id" and "_Type", and "_Type" is computed from the runtime class.
 */
#nullable disable annotations

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb {
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.ComponentModel.DataAnnotations;
    using Communication.REST.ModelApi.Data.Shared;
    using System.Runtime.CompilerServices;
    
    
    [JsonConverterAttribute(typeof(BaseModelJsonConverter))]
    internal class BaseModel : IBaseModel {
        
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS;
        private static readonly JsonSerializer JSON_SERIALIZER;
        static BaseModel() {
            SERIALIZER_SETTINGS = new JsonSerializerSettings();
            SERIALIZER_SETTINGS.Formatting = Formatting.Indented;
            // CreateDefault also folds in any global JsonConvert.DefaultSettings, so output can
            // change with process-wide configuration.
            JSON_SERIALIZER = JsonSerializer.CreateDefault(SERIALIZER_SETTINGS);
        }
        
        /// <summary>
        /// this instance as JObject (see https://www.newtonsoft.com/json/help/html/T_Newtonsoft_Json_Linq_JObject.htm)
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual JObject ToJObject() {
            return JObject.FromObject(this, JSON_SERIALIZER);
        }
        
        /// <summary>
        /// Create an object of type BaseModel based on a JObject (see https://www.newtonsoft.com/json/help/html/T_Newtonsoft_Json_Linq_JObject.htm)
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IBaseModel FromJson(JObject json) {
            // A null JObject yields null instead of throwing.
            return json?.ToObject<BaseModel>(JSON_SERIALIZER);
        }
        
        /// <summary>
        /// Orders -3 and -2 put "_Id" and then "_Type" ahead of properties that declare no order.
        /// </summary>
        [JsonProperty("_Id", Order=-3)]
        public string Id { get; set; }
        
        [JsonProperty("_Type", Order=-2)]
        public string Type {
            get {
                // The value is the runtime class name, so a subclass reports its own name.
                return this.GetType().Name;
            }
        }
    }
}

#pragma warning restore
