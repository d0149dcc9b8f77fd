using Newtonsoft.Json;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class LiveDataLogMetaData : FileExportMetaData
    {
        [JsonProperty("StartTimeStamp", Required = Required.Always)]
        public string StartTimeStamp { get; set; }

        [JsonProperty("StopTimeStamp", Required = Required.Always)]
        public string StopTimeStamp { get; set; }

        [JsonProperty("Backup", Required = Required.Always)]
        public bool Backup { get; set; }

        [JsonProperty("BackupReason", Required = Required.Default)]
        public LiveDataLogBackupReason BackupReason { get; set; }
    }

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class LiveDataLogBackupReason : BaseModel
    {
        [JsonProperty("ConfigChanged", Required = Required.Default)]
        public ConfigChangeReason ConfigChanged { get; set; }

        [JsonProperty("CriticalErrorOccurred", Required = Required.Default)]
        public Error CriticalErrorOccurred { get; set; }
    }

    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class ConfigChangeReason : BaseModel
    {

    }
}
