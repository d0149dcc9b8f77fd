/*
 * Checks the conversion of a UI structure (the visu twin) into components, value descriptors and
 * initial values. The parser is taken from ModelApiDtoConverterFactory for each data version, and
 * the twin is validated before it is parsed. Twin is also used by ModelApiProtocolTests, so the
 * ids and values in it are shared by both test classes. Further tests cover refusal without a
 * facility id, export metadata, a two-part version, and tolerant reading of the generated 1.0.1
 * and 1.1.2 types.
 */
using Communication.Common.Api.Requests.Components;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.REST.ModelApi.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Communication.REST.Tests;

/// <summary>
/// A UI structure (visu twin) converts to components, value descriptors and initial values in
/// every data version the client understands.
/// </summary>
public class UiStructureTests
{
    /// <summary>
    /// A visu twin with a System component (facility ID) and a Boiler component with a live value
    /// and a parameter in one submenu. Values carry both the dynamic id (1.0.x) and the full name
    /// (1.1 and later); only the submenu type differs between the data versions.
    /// </summary>
    internal static JObject Twin(string submenuType) => JObject.Parse($$"""
        {
          "_Id": "twin", "_Type": "UiTwin", "Timestamp": "2024-05-01T10:00:00Z",
          "FacilityValues": { "Values": [
            { "_Id": "d1", "_Type": "UiValue", "Type": "StringValue", "FullName": "System.0.facilityID", "Value": "12345", "Editable": false },
            { "_Id": "d2", "_Type": "UiValue", "Type": "NumberValue", "FullName": "Boiler.0.temp", "Value": 61.5, "Editable": false },
            { "_Id": "d3", "_Type": "UiValue", "Type": "NumberValue", "FullName": "Boiler.0.setpoint", "Value": 70.0, "Editable": true } ] },
          "FacilityErrors": { "Errors": [] },
          "FacilityConfiguration": { "ProtocolVersion": "1", "ProductFamily": "Test", "Components": [
            { "_Id": "c0", "Type": "System", "ComponentIndex": 0, "Configurations": [], "ValuesMetadata": [
              { "_Id": "d1", "Name": "facilityID", "FullName": "System.0.facilityID", "Type": "StringValue", "ValueCategory": "LiveValue",
                "ReadPermission": "Customer", "WritePermission": "None", "TextId": "system.facilityID" } ] },
            { "_Id": "c1", "Type": "Boiler", "ComponentIndex": 0, "Configurations": [],
              "ComponentMenu": { "_Id": "m0", "Type": "ComponentMenu", "Submenus": [
                { "_Id": "m1", "Type": "{{submenuType}}", "TextId": "menu.boiler", "Values": [ { "_Id": "r2", "ValueRef": "d2" }, { "_Id": "r3", "ValueRef": "d3" } ] } ] },
              "ValuesMetadata": [
                { "_Id": "d2", "Name": "temp", "FullName": "Boiler.0.temp", "Type": "NumberValue", "ValueCategory": "LiveValue",
                  "ReadPermission": "Customer", "WritePermission": "None", "TextId": "boiler.temp", "Decimal": 1 },
                { "_Id": "d3", "Name": "setpoint", "FullName": "Boiler.0.setpoint", "Type": "NumberValue", "ValueCategory": "Parameter",
                  "ReadPermission": "Customer", "WritePermission": "Customer", "TextId": "boiler.setpoint", "Decimal": 1, "Min": 20, "Max": 90 } ] } ] }
        }
        """);

    /// <summary>
    /// Each version is paired with the submenu type name it expects. The rest of the twin is
    /// identical for all three.
    /// </summary>
    [Theory]
    [InlineData("1.0.1", "ValueList")]
    [InlineData("1.1.2", "FacilityComponentSubmenu")]
    [InlineData("1.2.3", "Submenu")]
    public async Task UiStructure_ConvertsToComponentsDescriptorsAndValues(string version, string submenuType)
    {
        // The parser is looked up by data version. The ! on later lines asserts that each listed
        // version is supported.
        var parser = await new ModelApiDtoConverterFactory().GetTemplateParserAsync(Version.Parse(version));
        var twin = Twin(submenuType);

        // Validation runs first; parsing is only tried on a twin that validates.
        Assert.True(parser!.ValidateUiTemplateJson(twin));
        var ui = parser.ParseUiStructureJson(twin, DateTime.UtcNow, new Dictionary<TextId, string>());

        // The facility id comes from the System component's value System.0.facilityID, here
        // "12345".
        Assert.Equal("12345", ui.FacilityId);
        // Both the System and the Boiler component are turned into components, although only the
        // Boiler has a menu.
        Assert.Equal(2, ui.Components.Count);
        var boiler = ui.Components.Single(c => c.Type == ComponentType.Boiler);
        var menu = boiler.SubMenus[0];
        Assert.Equal("m1", menu.Value.Id);
        // Submenu entries refer to d2 and d3 through ValueRef, yet the descriptors carry the full
        // names as ids.
        Assert.Equal(new[] { "Boiler.0.temp", "Boiler.0.setpoint" }, menu.Children.Select(x => x.Value.Id));
        // Both values declare "Decimal": 1 in their metadata and become float descriptors with one
        // decimal.
        Assert.All(menu.Children, x => Assert.Equal(1, Assert.IsType<FloatValueDescriptor>(x.Value).Decimals));
        // Initial values come from FacilityValues, here 61.5 for Boiler.0.temp.
        var temp = Assert.IsType<FloatValue>(ui.InitialValues.Single(v => v.Id == "Boiler.0.temp"));
        Assert.Equal(61.5, temp.Value);
    }

    [Fact]
    public async Task UiStructure_WithoutFacilityId_IsRefused()
    {
        var parser = await new ModelApiDtoConverterFactory().GetTemplateParserAsync(new Version(1, 2, 3));
        var twin = Twin("Submenu");
        ((JArray)twin["FacilityValues"]!["Values"]!)[0].Remove();

        // A twin without a facility id is refused with TemplateParserException rather than parsed
        // with an empty id.
        Assert.Throws<Communication.REST.Exceptions.TemplateParserException>(() => parser!.ParseUiStructureJson(twin, DateTime.UtcNow, new Dictionary<TextId, string>()));
    }

    [Theory]
    [InlineData("1.0.1")]
    [InlineData("1.1.2")]
    [InlineData("1.2.3")]
    public async Task ExportMetaData_ReadsTheCustomer(string version)
    {
        var parser = await new ModelApiDtoConverterFactory().GetTemplateParserAsync(Version.Parse(version));

        var metaData = parser!.ParseExportMetaData(JObject.Parse("""
            { "_Type": "FileExportMetaData", "ExportTimeStamp": "2024-05-01T10:00:00Z", "CustomerData": { "_Type": "CustomerData", "CustomerId": "123" } }
            """));

        // CustomerId arrives as the string "123" and is read as the number 123.
        Assert.Equal(123, metaData.Customer.CustomerNumber);
    }

    [Fact]
    public async Task TwoPartVersion_GetsItsConverter()
    {
        // Version(1, 1) has no build part (Build is -1), and the factory still finds a parser.
        Assert.NotNull(await new ModelApiDtoConverterFactory().GetTemplateParserAsync(new Version(1, 1)));
    }

    [Fact]
    public void ErrorItem_WithUnknownSeverityAndState_ReadsAsInvalid()
    {
        // The generated 1.0.1 type reads the unknown enum strings "NEW" without throwing.
        var item = ModelApi.Data.v1_0_1.Generated.UiStructure.FacilityErrorItem.FromJson("""
            { "OccurredTimestamp": "2024-05-01T10:00:00Z", "Severity": "NEW", "State": "NEW", "Acknowledged": false, "TextId": "e", "FullQualifiedTextId": "e" }
            """);

        // Unknown severity and state both become INVALID.
        Assert.Equal(ModelApi.Data.v1_0_1.Generated.UiStructure.FacilityErrorItemSeverity.INVALID, item.Severity);
        Assert.Equal(ModelApi.Data.v1_0_1.Generated.UiStructure.FacilityErrorItemState.INVALID, item.State);
    }

    [Fact]
    public void Component_WithNullComponentIndex_Loads()
    {
        // A null ComponentIndex in the 1.1.2 type loads instead of failing deserialization.
        var component = ModelApi.Data.v1_1_2.Generated.UiStructure.Component.FromJson("""
            { "_Id": "c0", "Type": "System", "ComponentIndex": null, "Configurations": [], "ValuesMetadata": [] }
            """);

        Assert.Equal("c0", component._Id);
    }
}
