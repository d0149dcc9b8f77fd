/*
 * Values live only in memory, loaded from the embedded ui-structure.json resource, with one
 * unacknowledged error entry dated an hour before construction. Each value model is indexed under
 * both its _Id and its FullName. Writes are taken with no type or range check. Every accepted
 * write raises OnValueChanged with a Set change envelope, and it does so after the lock is
 * released.
 */
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.RestController;

/// <summary>
/// Own state of the REST controller stand-in: a UI structure (ModelApi data 1.2.3) whose values it
/// keeps, the texts of its language file, an error history and its clock. It answers ModelApi
/// envelopes from that state: reads return the current values, a write changes the value and
/// pushes the change to the WebSocket listeners.
/// </summary>
public sealed class ControllerState
{
    private const int RESULT_SUCCESS = 0;
    private const int RESULT_FAILURE = 1;
    private const int RESULT_NOT_FOUND = 6;

    private const int TYPE_MODEL_IDS = 0;
    private const int TYPE_MODEL_IDS_WITH_RESULTS = 1;
    private const int TYPE_MODELS = 3;
    private const int TYPE_MODELS_WITH_RESULTS = 4;
    private const int TYPE_MODEL_CHANGES = 5;
    private const int TYPE_CUSTOM = 7;
    private const int TYPE_PROPERTIES = 9;
    private const int TYPE_ACCESSORS_WITH_RESULTS = 10;

    private const int CODE_GET = 2;
    private const int CODE_CHANGES = 5;
    private const int CODE_CUSTOM = 10;

    private const int COMMAND_GET_ERROR_HISTORY = 12;
    private const int COMMAND_ACKNOWLEDGE_ERRORS = 14;
    private const int COMMAND_GET_UI_STRUCTURE = 33;
    private const int COMMAND_GET_LANGUAGE_FILE = 34;
    private const int COMMAND_CHANGE_USER_ROLE_WITH_LICENSE = 57;

    private readonly object _lock = new();
    private readonly JObject _uiStructure;
    private readonly Dictionary<string, JObject> _values = new();
    private readonly List<JObject> _errorHistory = new();
    private TimeSpan _clockOffset;

    public ControllerState()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui-structure.json")!;
        _uiStructure = JObject.Parse(new StreamReader(stream).ReadToEnd());
        foreach (JObject value in _uiStructure["FacilityValues"]!["Values"]!.Children<JObject>())
        {
            _values[value.Value<string>("_Id")!] = value;
            _values[value.Value<string>("FullName")!] = value;
        }

        FacilityId = GetValue("System.facilityID")!.ToString();
        _errorHistory.Add(new JObject
        {
            ["TimeStamp"] = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds(),
            ["ErrorEvent"] = "Occurred",
            ["Error"] = new JObject
            {
                ["ErrorKey"] = new JObject { ["ErrorOrigin"] = 1, ["ErrorGroup"] = 2, ["ErrorId"] = 3 },
                ["IsSolved"] = false,
                ["IsAcknowledged"] = false,
                ["ErrorSeverity"] = "Error",
                ["TimeStamp"] = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds(),
                ["ErrorDescription"] = "txt_error_sensor"
            }
        });
    }

    /// <summary>Raised with each envelope to push to the WebSocket listeners.</summary>
    public event Action<string> OnValueChanged;

    public string DeviceId { get; } = "stand-in-device-1";

    public string FacilityId { get; }

    public string UiStructureVersion => "1.2.3";

    public Dictionary<string, string> Texts { get; } = new()
    {
        ["txt_system"] = "System",
        ["txt_boiler"] = "Boiler",
        ["txt_boiler_temperature"] = "Boiler temperature",
        ["txt_error_sensor"] = "Sensor error"
    };

    public IReadOnlyList<JObject> ErrorHistory => _errorHistory;

    /// <summary>The controller clock (UTC).</summary>
    public DateTime Now => DateTime.UtcNow + _clockOffset;

    public void SetClock(DateTime time)
    {
        _clockOffset = time.ToUniversalTime() - DateTime.UtcNow;
    }

    /// <summary>The value of a value model, by dynamic id or full name.</summary>
    public JToken GetValue(string idOrFullName)
    {
        lock (_lock)
        {
            return _values.TryGetValue(idOrFullName, out JObject model) ? model["Value"]?.DeepClone() : null;
        }
    }

    /// <summary>Changes a value as the controller itself would, and pushes the change.</summary>
    public void SetValue(string idOrFullName, JToken value)
    {
        SetMember(idOrFullName, "Value", value);
    }

    /// <summary>Answers one ModelApi envelope (JSON) with an envelope.</summary>
    public string HandleMessage(string message)
    {
        JObject request = JObject.Parse(message);
        JObject payload = (JObject)request["_Payload"] ?? new JObject();

        (int type, int code, JObject replyPayload) = request.Value<int>("_MessageType") switch
        {
            TYPE_MODEL_IDS => (TYPE_MODELS_WITH_RESULTS, CODE_GET, ReadModels(payload)),
            TYPE_PROPERTIES => (TYPE_ACCESSORS_WITH_RESULTS, request.Value<int>("_MessageCode"), WriteProperties(payload)),
            TYPE_MODELS => (TYPE_MODEL_IDS_WITH_RESULTS, request.Value<int>("_MessageCode"), WriteModels(payload)),
            TYPE_CUSTOM => (TYPE_CUSTOM, CODE_CUSTOM, RunCommand((JObject)payload["_Custom"])),
            _ => (TYPE_CUSTOM, CODE_CUSTOM, new JObject { ["_Custom"] = new JObject { ["_CustomCode"] = -1, ["_Result"] = Result(RESULT_FAILURE) } })
        };

        JObject reply = Envelope(type, code, replyPayload);
        reply["_CorrelationId"] = request["_MessageId"];
        reply["_ParticipantId"] = request["_ParticipantId"];
        return reply.ToString();
    }

    private JObject ReadModels(JObject payload)
    {
        var results = new JArray();
        lock (_lock)
        {
            foreach (string id in payload["_ModelIds"]!.Values<string>())
            {
                results.Add(_values.TryGetValue(id!, out JObject model)
                    ? new JObject { ["_Model"] = model.DeepClone(), ["_Result"] = Result(RESULT_SUCCESS) }
                    : new JObject { ["_Model"] = new JObject { ["_Id"] = id }, ["_Result"] = Result(RESULT_NOT_FOUND) });
            }
        }

        return new JObject { ["_ModelsWithResults"] = results };
    }

    private JObject WriteProperties(JObject payload)
    {
        var results = new JArray();
        foreach (JObject property in payload["_Properties"]!.Children<JObject>())
        {
            string parentId = property.Value<string>("_ParentId");
            string memberName = property.Value<string>("_MemberName");
            bool isKnown = SetMember(parentId, memberName, property["_Value"]);
            results.Add(new JObject
            {
                ["_Accessor"] = new JObject { ["_ParentId"] = parentId, ["_MemberName"] = memberName },
                ["_Result"] = Result(isKnown ? RESULT_SUCCESS : RESULT_NOT_FOUND)
            });
        }

        return new JObject { ["_AccessorsWithResults"] = results };
    }

    private JObject WriteModels(JObject payload)
    {
        var results = new JArray();
        foreach (JObject model in payload["_Models"]!.Children<JObject>())
        {
            string id = model.Value<string>("_Id");
            bool isKnown = false;
            foreach (JProperty member in model.Properties().Where(x => !x.Name.StartsWith('_')).ToList())
            {
                isKnown = SetMember(id, member.Name, member.Value);
            }

            results.Add(new JObject { ["_ModelId"] = id, ["_Result"] = Result(isKnown ? RESULT_SUCCESS : RESULT_NOT_FOUND) });
        }

        return new JObject { ["_ModelIdsWithResults"] = results };
    }

    private JObject RunCommand(JObject custom)
    {
        int command = custom.Value<int>("_CustomCode");
        int resultCode = RESULT_SUCCESS;
        JObject model = null;
        switch (command)
        {
            case COMMAND_GET_UI_STRUCTURE:
                lock (_lock)
                {
                    model = (JObject)_uiStructure.DeepClone();
                }

                break;

            case COMMAND_GET_LANGUAGE_FILE:
                string file = new JObject { ["values"] = JObject.FromObject(Texts) }.ToString();
                model = new JObject
                {
                    ["_Type"] = "File",
                    ["FileContent"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(file)),
                    ["FileContentFormat"] = "Base64"
                };
                break;

            case COMMAND_GET_ERROR_HISTORY:
                model = new JObject
                {
                    ["_Type"] = "ErrorHistory",
                    ["ErrorHistorySize"] = _errorHistory.Count,
                    ["ErrorHistoryEntries"] = new JArray(_errorHistory.Select(x => x.DeepClone()))
                };
                break;

            case COMMAND_ACKNOWLEDGE_ERRORS:
                foreach (JObject entry in _errorHistory)
                {
                    entry["Error"]!["IsAcknowledged"] = true;
                }

                break;

            case COMMAND_CHANGE_USER_ROLE_WITH_LICENSE:
                // The stand-in holds no licence certificate: every licence is refused.
                resultCode = RESULT_FAILURE;
                break;
        }

        var reply = new JObject { ["_CustomCode"] = command, ["_Result"] = Result(resultCode) };
        if (model != null)
        {
            reply["_CustomPayload"] = new JArray(model);
        }

        return new JObject { ["_Custom"] = reply };
    }

    private bool SetMember(string idOrFullName, string memberName, JToken value)
    {
        JObject change;
        lock (_lock)
        {
            if (idOrFullName == null || !_values.TryGetValue(idOrFullName, out JObject model))
            {
                return false;
            }

            model[memberName] = value?.DeepClone();
            change = new JObject
            {
                ["_ModelChanges"] = new JArray(new JObject
                {
                    ["_ChangeCode"] = "Set",
                    ["_Model"] = model.DeepClone(),
                    ["_TimeStamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                })
            };
        }

        OnValueChanged?.Invoke(Envelope(TYPE_MODEL_CHANGES, CODE_CHANGES, change).ToString());
        return true;
    }

    private static JObject Envelope(int type, int code, JObject payload)
    {
        return new JObject
        {
            ["_MessageType"] = type,
            ["_MessageCode"] = code,
            ["_MessageId"] = Guid.NewGuid().ToString(),
            ["_TimeStamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["_Payload"] = payload
        };
    }

    private static JObject Result(int resultCode)
    {
        return new JObject { ["_ResultCode"] = resultCode };
    }
}
