/*
 * Reads PDB model JSON into the concrete class named by its "_Type" property. The whole object is
 * buffered first, the class is chosen and created empty, and then the same buffered JSON is
 * populated into it. Writing is turned off, so serialization falls back to Json.NET's default
 * property output.
 */
namespace Communication.REST.ModelApi.Data.v1_1_2.Generated.Pdb
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Runtime.Serialization;

    internal class BaseModelJsonConverter : JsonConverter
    {
        private static readonly Type BASE_MODEL_TYPE = typeof(BaseModel);
        public override bool CanConvert(Type objectType) => objectType == BASE_MODEL_TYPE;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var obj = JObject.Load(reader);

            // A missing "_Type" throws; the lookup is case-sensitive, so "_type" counts as
            // missing.
            if (!obj.TryGetValue("_Type", StringComparison.Ordinal, out var val))
            {
                throw new InvalidDataContractException("Could not find mandatory JSON property '_Type'!");
            }

            var type = val.Value<string>();
            // Arms are tested in order, so UiBase and UiPointValue get their own classes, while
            // any other name that starts with "Ui" keeps its raw JSON in a SimpleBaseModelJsonDto.
            // A JSON null "_Type" gives a null string here and falls through to the default arm.
            var targetObj = type switch
            {
                nameof(File) => new File(),
                nameof(FileInfo) => new FileInfo(),
                nameof(Language) => new Language(),
                nameof(UserRoleDto) => new UserRoleDto(),
                nameof(ArrayRange) => new ArrayRange(),
                nameof(ErrorHistory) => new ErrorHistory(),
                nameof(ErrorHistoryEntry) => new ErrorHistoryEntry(),
                nameof(Error) => new Error(),
                nameof(ErrorList) => new ErrorList(),
                nameof(ErrorKey) => new ErrorKey(),
                nameof(ErrorKeyList) => new ErrorKeyList(),
                nameof(UiBase) => new UiBase(),
                nameof(TimeSchedule) => new TimeSchedule(),
                nameof(TimeFrame) => new TimeFrame(),
                nameof(PointOfTime) => new PointOfTime(),
                nameof(LicenseFileData) => new LicenseFileData(),
                nameof(FileExportMetaData) => new FileExportMetaData(),
                nameof(CustomerData) => new CustomerData(),
                nameof(LiveDataLogMetaData) => new LiveDataLogMetaData(),
                nameof(LiveDataLogBackupReason) => new LiveDataLogBackupReason(),
                nameof(LiveDataLogKeyMappingItem) => new LiveDataLogKeyMappingItem(),
                nameof(ConfigChangeReason) => new ConfigChangeReason(),
                nameof(VersionChange) => new VersionChange(),
                nameof(UiPointValue) => new UiPointValue(),
                _ when type != null && type.StartsWith("Ui", StringComparison.Ordinal) => new SimpleBaseModelJsonDto(obj),
                _ => (BaseModel)null
            };

            // Unknown names are logged as fatal but do not throw, so callers get null instead of a
            // model.
            if (targetObj is null)
            {
                Logging.Logger.Default().Fatal("Unexpected '_Type' property value '" + type + "'.");
                return null;
            }

            // JObject.Load has already consumed the original reader, so a fresh reader over the
            // buffered object feeds Populate.
            serializer.Populate(obj.CreateReader(), targetObj);
            return targetObj;
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
