/*
 * LiteDB document for one known device: its name, controller type, cache key, and flags for a
 * custom name and automatic export on connect.
 */
using LiteDB;


namespace Visualization.App.Model.Connections.Dao {
    internal class DeviceSettings {
        [BsonId]
        public long Id { get; set; }
        
        [BsonField("DeviceName")]
        public string DeviceName { get; set; } = "";
        
        [BsonField("BoilerControllerType")]
        public global::Common.BoilerControllerType BoilerControllerType { get; set; }

        [BsonField("CacheKey")]
        public CacheKey CacheKey { get; set; }

        [BsonField("IsCustomDeviceName")]
        public bool IsCustomDeviceName { get; set; }
        
        [BsonField("DoEnableAutoExportOnConnect")]
        public bool DoEnableAutoExportOnConnect { get; set; }

        public DeviceSettings() { }

        public DeviceSettings(global::Common.BoilerControllerType boilerControllerType) {
            BoilerControllerType = boilerControllerType;
        }

        /// <summary>
        /// True only when CacheKey is null and DeviceName is null or empty. A record with a
        /// controller type but no name or key still counts as empty.
        /// </summary>
        public bool IsEmpty() {
            return CacheKey == null && string.IsNullOrEmpty(DeviceName);
        }

        /// <summary>
        /// Returns the name alone, which defaults to an empty string.
        /// </summary>
        public override string ToString() {
            return DeviceName;
        }
    }
}
