using System.Collections.Generic;
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
    /// <summary>
    /// Menu of a component or a submenu of it. Only the type is typed; the converter reads
    /// "_Id", "TextId", "ReadPermission", "Values" and "Submenus" from the additional properties.
    /// </summary>
    internal class Submenu
    {
        [JsonProperty("Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public SubmenuType Type { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// One configuration entry of a component; its content is kept untyped.
    /// </summary>
    internal class Configuration
    {
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Definition of one value of a component. "_Id", "Name", "TextId", limits, units and the
    /// other type-specific keys stay in the additional properties.
    /// </summary>
    internal class ValueMetadata
    {
        [JsonProperty("Type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty("ValueCategory", Required = Required.Always)]
        public ValueCategory ValueCategory { get; set; }

        [JsonProperty("ReadPermission", Required = Required.Always)]
        public ReadPermission ReadPermission { get; set; }

        [JsonProperty("WritePermission", Required = Required.Always)]
        public WritePermission WritePermission { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Current state of one value. "_Id", "Value", "Editable" and the type-specific keys stay in
    /// the additional properties.
    /// </summary>
    internal class ValueItem
    {
        [JsonProperty("Type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }
}
