/*
 * Turns JSON objects into the BaseModel subclass named by their "_Type" property. The model
 * classes name BaseModelJsonConverter in their JsonConverter attribute, so ReadJson loads each
 * object, creates the class "_Type" names and has the serializer fill its members. Unknown names
 * starting with "Ui" keep their raw JSON in SimpleBaseModelJsonDto, and writing uses default
 * serialization.
 */
using Common;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;
using int32_t = global::System.Int32;
using int8_t = global::System.SByte;
using int16_t = global::System.Int16;
using int64_t = global::System.Int64;
using Int32 = global::System.Int32;

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb
{
    internal class BaseModelJsonConverter : JsonConverter
    {
        private static readonly Type BASE_MODEL_TYPE = typeof(BaseModel);

        /// <summary>
        /// Matches only BaseModel itself; subclasses reach ReadJson through the attribute on each
        /// class.
        /// </summary>
        public override bool CanConvert(Type objectType) => (objectType == BASE_MODEL_TYPE);

        /// <summary>
        /// May return a subclass of objectType: "_Type" "UiPointValue" read into a UiValue property
        /// yields a UiPointValue.
        /// </summary>
        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            JObject jsonObject = JObject.Load(reader);
            // The key lookup is ordinal and case-sensitive, and a missing "_Type" throws, unlike
            // an unknown one.
            if (!jsonObject.TryGetValue("_Type", StringComparison.Ordinal, out JToken? jtoken))
            { throw new InvalidDataContractException(@"Could not find mandatory JSON property '_Type'!"); }
            string? modelName = jtoken.Value<string>();
            // UiValue and UiTimeScheduleValue have no arm, so those names fall to the "Ui"
            // fallback. A null name, from a JSON null, yields null.
            BaseModel? result = modelName switch
            {
                "File" => new File(),
                "FileInfo" => new FileInfo(),
                "Language" => new Language(),
                "UserRoleDto" => new UserRoleDto(),
                "ArrayRange" => new ArrayRange(),
                "ErrorHistory" => new ErrorHistory(),
                "ErrorHistoryEntry" => new ErrorHistoryEntry(),
                "Error" => new Error(),
                "ErrorList" => new ErrorList(),
                "ErrorKey" => new ErrorKey(),
                "ErrorKeyList" => new ErrorKeyList(),
                "UiBase" => new UiBase(),
                "UiTimeSchedule" => new UiTimeSchedule(),
                "UiTimeFrame" => new UiTimeFrame(),
                "UiPointOfTime" => new UiPointOfTime(),
                "LicenseFileData" => new LicenseFileData(),
                "FileExportMetaData" => new FileExportMetaData(),
                "CustomerData" => new CustomerData(),
                "LiveDataLogMetaData" => new LiveDataLogMetaData(),
                "LiveDataLogBackupReason" => new LiveDataLogBackupReason(),
                "LiveDataLogKeyMappingItem" => new LiveDataLogKeyMappingItem(),
                "ConfigChangeReason" => new ConfigChangeReason(),
                "VersionChange" => new VersionChange(),
                "UiPointArrayValue" => new UiPointArrayValue(),
                "UiPointValues" => new UiPointValues(),
                "UiPointValue" => new UiPointValue(),
                _ => (modelName != null && modelName.StartsWith("Ui", StringComparison.Ordinal)) ? (BaseModel)new SimpleBaseModelJsonDto(jsonObject) : null,
            };
            if (result == null) { Logging.Logger.Default().Fatal($@"Unexpected '_Type' property value '{modelName}'."); return null; }
            // Populate fills the instance already created here, using a fresh reader over the
            // loaded object.
            serializer.Populate(jsonObject.CreateReader(), result);
            return result;
        }

        /// <summary>
        /// With CanWrite false the serializer writes these models by default, so WriteJson is not
        /// used.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => throw new NotSupportedException();
    }

    internal class SimpleBaseModelJsonDto : BaseModel
    {
        /// <summary>
        /// Keeps the whole loaded object, "_Type" included, and ToJObject hands back this same
        /// instance rather than a copy.
        /// </summary>
        public JObject Json { get; }
        public SimpleBaseModelJsonDto(JObject json) => Json = json;
        public override JObject ToJObject() => Json;
        public string ToJson() => Json.ToString();
    }
}
