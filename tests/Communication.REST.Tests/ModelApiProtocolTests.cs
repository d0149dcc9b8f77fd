/*
 * Tests ModelApi protocol 1.0.0 on top of the 1.2.3 data converter. CreateProtocolAsync parses the
 * shared UI twin first, so the converter knows the ids d1 to d3 and their full names. Outgoing
 * messages are built with MessageBuilder and checked as JSON. Replies are built as envelope
 * strings by Reply, deserialized by the protocol, and then read by MessageInterpreter, which
 * returns a result code together with the extracted data.
 */
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages;
using Communication.REST.ModelApi.Protocol.v1_0_0.Messages.Def;
using Communication.REST.State;
using Newtonsoft.Json.Linq;
using Xunit;
using BoilerType = Communication.Common.Data.BoilerType;
using Language = Communication.Common.Data.Language;
using Pdb = Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb;

namespace Communication.REST.Tests;

/// <summary>
/// ModelApi protocol 1.0.0: the JSON envelope both ways and the interpreter's reading of each
/// reply type, over the 1.2.3 data converter with a parsed UI structure.
/// </summary>
public class ModelApiProtocolTests
{
    private static async Task<IModelApiProtocol> CreateProtocolAsync()
    {
        // The context carries a default logger. The converter and the protocol share this context.
        var context = new Context(Logging.Logger.Default());
        // The converter is looked up by data version. The ! asserts that version 1.2.3 is
        // supported.
        var converter = await ModelApiDtoConverterFactory.GetConverterAsync(new Version(1, 2, 3), context);
        // Parsing the twin sets up the mapping the later tests rely on: Boiler.0.temp to d2 and
        // Boiler.0.setpoint to d3. The empty dictionary supplies no texts.
        converter!.ParseUiStructureJson(UiStructureTests.Twin("Submenu"), DateTime.UtcNow, new Dictionary<TextId, string>());
        // The protocol version (1.0.0) and the data version (1.2.3) are chosen separately; the
        // converter joins them.
        var protocol = ModelApiProtocolFactory.GetApi(context, new Version(1, 0, 0), converter);
        // Outgoing messages carry "client" as participant. The replies from Reply carry "device".
        protocol.ParticipantId = "client";
        return protocol;
    }

    /// <summary>A reply envelope as the controller sends it.</summary>
    private static string Reply(int messageType, string payload) =>
        $$"""{ "_MessageType": {{messageType}}, "_MessageCode": 10, "_MessageId": "r1", "_ParticipantId": "device", "_CorrelationId": "c1", "_TimeStamp": 1714557600000, "_Payload": {{payload}} }""";

    /// <summary>
    /// A language-file request is serialized to JSON and parsed back. Header fields, custom code
    /// and payload must survive.
    /// </summary>
    [Fact]
    public async Task Envelope_RoundTrip_KeepsHeaderCodeAndPayload()
    {
        var protocol = await CreateProtocolAsync();
        // The cast shows this builder returns a CustomMessage for language-file requests.
        var request = (CustomMessage)protocol.MessageBuilder.BuildGetLanguageFileMessage(Language.DE);

        var json = protocol.SerializeMessage(request);
        var back = Assert.IsType<CustomMessage>(protocol.DeserializeMessage(json));

        // The envelope carries message type 7 for this request, the same type the language-file
        // reply uses further down.
        Assert.Equal(7, JObject.Parse(json)["_MessageType"]!.Value<int>());
        // The tuples compare message id, participant, timestamp and the custom code 34 in one
        // assertion.
        Assert.Equal((request.MessageId, request.ParticipantId, request.Timestamp, 34), (back.MessageId, back.ParticipantId, back.Timestamp, back.CustomCode));
        // Language.DE from the common model becomes the generated Pdb.LanguageTypeUI.DE in the
        // single payload entry.
        Assert.Equal(Pdb.LanguageTypeUI.DE, Assert.IsType<Pdb.Language>(Assert.Single(back.Payload)).LanguageCode);
    }

    [Fact]
    public async Task GetValues_AsksForDynamicIds()
    {
        var protocol = await CreateProtocolAsync();
        // The cast shows that the converter also implements IProtocolValueIdExchange. The full
        // name Boiler.0.temp resolves to the twin's dynamic id d2.
        var ids = ((IProtocolValueIdExchange)protocol.DtoConverter).GetDynamicValueIds(new[] { "Boiler.0.temp" });

        var json = JObject.Parse(protocol.SerializeMessage(protocol.MessageBuilder.BuildGetValuesMessage(ids)));

        // A get-values request is sent as message type 0, with the ids under _ModelIds.
        Assert.Equal(0, json["_MessageType"]!.Value<int>());
        Assert.Equal(new[] { "d2" }, json["_Payload"]!["_ModelIds"]!.Values<string>());
    }

    [Fact]
    public async Task Interpreter_ReadsCustomLanguageFile()
    {
        var protocol = await CreateProtocolAsync();
        // The language file is UTF-8 JSON encoded as Base64, the form expected in the FileContent
        // field.
        var content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("""{ "values": { "boiler.temp": "Temperature {}" } }"""));
        var reply = protocol.DeserializeMessage(Reply(7, $$"""{ "_Custom": { "_CustomCode": 34, "_Result": { "_ResultCode": 0 }, "_CustomPayload": [ { "_Id": "f", "_Type": "File", "FileContent": "{{content}}", "FileContentFormat": 0 } ] } }"""));

        // The interpreter decodes the file and maps text ids to strings. The "{}" placeholder
        // comes back as "{componentIndex}".
        var result = protocol.MessageInterpreter.GetLanguageFile(reply, out var texts);

        Assert.Equal(ResultCode.Success, result.ResultCode);
        Assert.Equal("Temperature {componentIndex}", texts[new TextId("boiler.temp")]);
        // The same reply read as a UI structure throws ModelApiProtocolException, because it
        // carries a language file.
        Assert.Throws<ModelApiProtocolException>(() => protocol.MessageInterpreter.GetUiStructure(reply, texts, out _));
    }

    [Fact]
    public async Task Interpreter_ReadsModelsWithResults_PartialSuccess()
    {
        var protocol = await CreateProtocolAsync();
        // The reply is message type 4. d2 has result code 0 and d3 has result code 6.
        var reply = protocol.DeserializeMessage(Reply(4, """
            { "_ModelsWithResults": [
              { "_Model": { "_Id": "d2", "_Type": "UiValue", "Type": "NumberValue", "FullName": "Boiler.0.temp", "Value": 58.0, "Editable": false }, "_Result": { "_ResultCode": 0 } },
              { "_Model": { "_Id": "d3", "_Type": "UiValue", "Type": "NumberValue", "FullName": "Boiler.0.setpoint", "Value": 1.0, "Editable": true }, "_Result": { "_ResultCode": 6 } } ] }
            """));

        var result = protocol.MessageInterpreter.GetValues(reply, out var values);

        // The entry with the non-zero code does not turn the whole result into a failure. The
        // overall result is still Success.
        Assert.Equal(ResultCode.Success, result.ResultCode);
        // Only d2's value is returned, so entries whose result is non-zero are dropped from the
        // values list.
        Assert.Equal(58.0, Assert.IsType<FloatValue>(Assert.Single(values)).Value);
    }

    /// <summary>
    /// The reply's accessor is compared with the request. Accessor d3 with code 0 gives Success and
    /// code 5 gives Forbidden. An accessor for d2, which was not requested, gives Failure even with
    /// code 0.
    /// </summary>
    [Theory]
    [InlineData("d3", "Value", 0, nameof(ResultCode.Success))]
    [InlineData("d3", "Value", 5, nameof(ResultCode.Forbidden))]
    [InlineData("d2", "Value", 0, nameof(ResultCode.Failure))]
    public async Task Interpreter_VerifiesAccessorsWithResults(string parentId, string member, int code, string expected)
    {
        var protocol = await CreateProtocolAsync();
        // Setting Boiler.0.setpoint turns into a PropertiesMessage whose accessor names d3 and its
        // Value member.
        var request = protocol.MessageBuilder.BuildSetValueMessage(new FloatValue("Boiler.0.setpoint", DateTime.UtcNow, 75.0, true));
        var reply = protocol.DeserializeMessage(Reply(10, $$"""{ "_AccessorsWithResults": [ { "_Accessor": { "_ParentId": "{{parentId}}", "_MemberName": "{{member}}" }, "_Result": { "_ResultCode": {{code}} } } ] }"""));

        var property = Assert.Single(Assert.IsType<PropertiesMessage>(request).Properties);
        // The cast to object makes both tuples the same type, because property.Value is typed as
        // object.
        Assert.Equal((new Accessor("d3", "Value"), (object)75.0), (property.Accessor, property.Value));
        Assert.Equal(expected, protocol.MessageInterpreter.VerifySetValuesResponse(reply, request).ResultCode.ToString());
    }

    [Fact]
    public async Task Interpreter_VerifiesModelIdsWithResults()
    {
        var protocol = await CreateProtocolAsync();
        // d9 is not in the twin. The model is built directly from minimal JSON, so the check
        // depends only on the ids in the request and the reply.
        var model = protocol.DtoConverter.FromJson(JObject.Parse("""{ "_Id": "d9", "_Type": "UiValue" }"""));
        var request = new ModelsMessage(MessageCode.Set, "m1", "client", new[] { model });
        // A reply with message type 1 lists results by model id rather than by accessor.
        var reply = protocol.DeserializeMessage(Reply(1, """{ "_ModelIdsWithResults": [ { "_ModelId": "d9", "_Result": { "_ResultCode": 0 } } ] }"""));

        Assert.Equal(ResultCode.Success, protocol.MessageInterpreter.VerifySetValuesResponse(reply, request).ResultCode);
    }

    [Theory]
    [InlineData(128, BoilerType.S5_Dual_48)]
    [InlineData(129, BoilerType.S2_Dual_15)]
    [InlineData(130, BoilerType.S2_Dual_20)]
    public async Task ProductCode_GivesItsBoilerType(int productCode, BoilerType expected)
    {
        var protocol = await CreateProtocolAsync();

        // Each product code maps to the boiler type given in the InlineData rows.
        Assert.Equal(expected, protocol.DtoConverter.GetBoilerType(productCode));
    }

    [Fact]
    public async Task ModelChanges_ParseToValueUpdates()
    {
        var protocol = await CreateProtocolAsync();
        // A pushed change (message type 5) deserializes to a ModelChangesMessage.
        var push = protocol.DeserializeMessage(Reply(5, """
            { "_ModelChanges": [ { "_ChangeCode": 3, "_TimeStamp": 1714557600000,
              "_Model": { "_Id": "d2", "_Type": "UiValue", "Type": "NumberValue", "FullName": "Boiler.0.temp", "Value": 63.0, "Editable": false } } ] }
            """));

        // ParseValueUpdates turns each change into a typed value; the NumberValue for d2 becomes a
        // FloatValue.
        var values = protocol.DtoConverter.ParseValueUpdates(Assert.IsType<ModelChangesMessage>(push).Changes).ToList();

        Assert.Equal(63.0, Assert.IsType<FloatValue>(Assert.Single(values)).Value);
    }
}
