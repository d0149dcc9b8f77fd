/*
 * Turns JSON objects into the matching model classes by their "_Type" field, and back again. The
 * model classes carry BaseModelJsonConverter through their attribute, so reading one loads the
 * object, picks a concrete class from "_Type", creates it and fills its fields. Nested model
 * objects pass through the converter again, so each needs its own "_Type". Writing uses
 * Newtonsoft's default serialization, which emits "_Id" and "_Type" first, with "_Type" taken from
 * the runtime class name so it matches the names the reader switches on. Objects whose "_Type"
 * starts with "Ui" are kept as raw JSON in SimpleBaseModelJsonDto.
 */
using Communication.REST.ModelApi.Data.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

#pragma warning disable 0169, 8003, 8073

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.Pdb
{
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class BaseModel : IBaseModel
    {
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS;
        private static readonly JsonSerializer JSON_SERIALIZER;

        [JsonProperty("_Id", Order = -3)]
        public string Id { get; set; }

        /// <summary>
        /// Computed from the runtime class, so an ErrorKey instance writes "_Type": "ErrorKey".
        /// Order -3 and -2 sort these two ahead of properties without an Order, which Newtonsoft
        /// places at -1.
        /// </summary>
        [JsonProperty("_Type", Order = -2)]
        public string Type => this.GetType().Name;

        /// <summary>
        /// One shared serializer backs both ToJObject and FromJson.
        /// </summary>
        static BaseModel()
        {
            SERIALIZER_SETTINGS = new JsonSerializerSettings();
            SERIALIZER_SETTINGS.Formatting = Formatting.Indented;
            JSON_SERIALIZER = JsonSerializer.CreateDefault(SERIALIZER_SETTINGS);
        }

        /// <summary>
        /// Because the converter cannot write, default object serialization produces the JObject;
        /// SimpleBaseModelJsonDto overrides this to return its stored JSON.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual JObject ToJObject() =>
            JObject.FromObject(this, JSON_SERIALIZER);

        /// <summary>
        /// Returns null for null input. Otherwise ToObject routes through BaseModelJsonConverter,
        /// so the result is a concrete subclass, a SimpleBaseModelJsonDto, or null for an unknown
        /// "_Type".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IBaseModel? FromJson(JObject json) =>
            json?.ToObject<BaseModel>(JSON_SERIALIZER);
    }

    internal class BaseModelJsonConverter : JsonConverter
    {
        private static readonly Type BASE_MODEL_TYPE = typeof(BaseModel);

        /// <summary>
        /// Matches only BaseModel itself; derived classes get the converter through their own
        /// attribute, which Newtonsoft applies without asking CanConvert.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == BASE_MODEL_TYPE;

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var json = JObject.Load(reader);

            // The lookup is case-sensitive, and a missing "_Type" throws instead of guessing, so
            // {"_Id":"a"} fails here.
            if (!json.TryGetValue("_Type", StringComparison.Ordinal, out var typeToken))
            {
                throw new InvalidDataContractException("Could not find mandatory JSON property '_Type'!");
            }

            var type = typeToken.Value<string>();

            // Checked before the switch, so "UiTimeScheduleValue", for example, comes back as a
            // SimpleBaseModelJsonDto holding the loaded JObject.
            if (type != null && type.StartsWith("Ui", StringComparison.Ordinal))
            {
                return new Generated.Pdb.SimpleBaseModelJsonDto(json);
            }

            // Maps the class name written by the Type property back to a class, so a new model
            // type reads back only once it is added here. A null "_Type" value also falls to the
            // default arm.
            var realType = type switch
            {
                "File" => typeof(Generated.Pdb.File),
                "FileInfo" => typeof(Generated.Pdb.FileInfo),
                "Language" => typeof(Generated.Pdb.Language),
                "UserRoleDto" => typeof(Generated.Pdb.UserRoleDto),
                "ArrayRange" => typeof(Generated.Pdb.ArrayRange),
                "ErrorHistory" => typeof(Generated.Pdb.ErrorHistory),
                "ErrorHistoryEntry" => typeof(Generated.Pdb.ErrorHistoryEntry),
                "Error" => typeof(Generated.Pdb.Error),
                "ErrorList" => typeof(Generated.Pdb.ErrorList),
                "ErrorKey" => typeof(Generated.Pdb.ErrorKey),
                "ErrorKeyList" => typeof(Generated.Pdb.ErrorKeyList),
                "UiBase" => typeof(Generated.Pdb.UiBase),
                "TimeSchedule" => typeof(Generated.Pdb.TimeSchedule),
                "TimeFrame" => typeof(Generated.Pdb.TimeFrame),
                "PointOfTime" => typeof(Generated.Pdb.PointOfTime),
                "LicenseFileData" => typeof(Generated.Pdb.LicenseFileData),
                "FileExportMetaData" => typeof(Generated.Pdb.FileExportMetaData),
                "CustomerData" => typeof(Generated.Pdb.CustomerData),
                "LiveDataLogMetaData" => typeof(Generated.Pdb.LiveDataLogMetaData),
                "LiveDataLogBackupReason" => typeof(Generated.Pdb.LiveDataLogBackupReason),
                "ConfigChangeReason" => typeof(Generated.Pdb.ConfigChangeReason),
                _ => null
            };

            // Unknown types are logged and yield null instead of an exception, so callers must
            // handle a null result.
            if (realType == null)
            {
                Logging.Logger.Default().Fatal($"Unexpected '_Type' property value '{type}'.");
                return null;
            }

            // Needs a public parameterless constructor on the chosen class.
            var dtoLike = Activator.CreateInstance(realType) as BaseModel;

            // Populating an existing instance fills its members without running this converter on
            // it again, which avoids recursion. Member objects of model types still pass through
            // the converter, and missing Required.Always members make this step throw.
            serializer.Populate(json.CreateReader(), dtoLike);

            return dtoLike;
        }

        /// <summary>
        /// Writing falls back to default serialization, so WriteJson is not reached.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// ToJObject returns the held instance itself, so changes to that result also change Json.
    /// ToJson gives Newtonsoft's indented text.
    /// </summary>
    internal class SimpleBaseModelJsonDto : BaseModel
    {
        public JObject Json { get; }

        public SimpleBaseModelJsonDto(JObject json)
        {
            this.Json = json;
        }

        public override JObject ToJObject() => this.Json;

        public string ToJson() => this.Json.ToString();
    }
}
