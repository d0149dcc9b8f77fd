using System.Collections.Generic;
using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.UiStructure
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
    /// Definition of one value of a component: the typed common part (<see cref="Anonymous"/>)
    /// plus the value type. "_Id", "Name", "TextId", limits, units and the other type-specific
    /// keys stay in the additional properties.
    /// </summary>
    internal class ValueMetadata : Anonymous
    {
        [JsonProperty("Type", Required = Required.Always)]
        public string Type { get; set; }
    }

    /// <summary>
    /// Current state of one value, identified by its full name. "_Id", "Value", "Editable" and
    /// the type-specific keys stay in the additional properties.
    /// </summary>
    internal class ValueItem
    {
        [JsonProperty("Type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty("FullName", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string FullName { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Components of the facility (or of its hardware).
    /// </summary>
    internal class FacilityConfiguration
    {
        [JsonProperty("_Id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("ProtocolVersion", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string ProtocolVersion { get; set; }

        [JsonProperty("ProductFamily", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string ProductFamily { get; set; }

        [JsonProperty("Components", Required = Required.Always)]
        public ICollection<Component> Components { get; set; } = new System.Collections.ObjectModel.Collection<Component>();
    }

    /// <summary>
    /// Current values of the facility (or of its hardware).
    /// </summary>
    internal class FacilityValues
    {
        [JsonProperty("_Id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("Values", Required = Required.Always)]
        public ICollection<ValueItem> Values { get; set; } = new System.Collections.ObjectModel.Collection<ValueItem>();
    }

    /// <summary>
    /// Current errors of the facility.
    /// </summary>
    internal class FacilityErrors
    {
        [JsonProperty("_Id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("Errors", Required = Required.Always)]
        public ICollection<FacilityErrorItem> Errors { get; set; } = new System.Collections.ObjectModel.Collection<FacilityErrorItem>();
    }

    /// <summary>
    /// Menu entry that points at a value by its dynamic id.
    /// </summary>
    internal class ValueRefMenu
    {
        [JsonProperty("_Id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Id { get; set; }

        [JsonProperty("_Type", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string _Type { get; set; }

        [JsonProperty("ValueRef", Required = Required.Always)]
        public string ValueRef { get; set; }
    }
}
