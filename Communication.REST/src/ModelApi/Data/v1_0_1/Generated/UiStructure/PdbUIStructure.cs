using Communication.REST.Utils.Json;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Communication.REST.ModelApi.Data.v1_0_1.Generated.UiStructure
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), ComponentReadPermission.INVALID)]
    internal enum ComponentReadPermission
    {

        [System.Runtime.Serialization.EnumMember(Value = @"Customer")]
        Customer = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Expert")]
        Expert = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Service")]
        Service = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Developer")]
        Developer = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"None")]
        None = 4,

        INVALID = int.MaxValue
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), ComponentWritePermission.INVALID)]
    internal enum ComponentWritePermission
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Customer")]
        Customer = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Expert")]
        Expert = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Service")]
        Service = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Developer")]
        Developer = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"None")]
        None = 4,

        INVALID = int.MaxValue
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), ConfigurationType.INVALID)]
    internal enum ConfigurationType
    {
        [System.Runtime.Serialization.EnumMember(Value = @"TextValue")]
        TextValue = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"NumberValue")]
        NumberValue = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"StringValue")]
        StringValue = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"BooleanValue")]
        BooleanValue = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"RelationArrayValue")]
        RelationArrayValue = 4,

        INVALID = int.MaxValue
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), FacilityErrorItemSeverity.INVALID)]
    internal enum FacilityErrorItemSeverity
    {
        [System.Runtime.Serialization.EnumMember(Value = @"INFO")]
        INFO = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"WARNING")]
        WARNING = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"FAULT")]
        FAULT = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"ALARM")]
        ALARM = 3,

        INVALID = int.MaxValue
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), FacilityErrorItemState.INVALID)]
    internal enum FacilityErrorItemState
    {
        [System.Runtime.Serialization.EnumMember(Value = @"ACTIVE")]
        ACTIVE = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"INACTIVE")]
        INACTIVE = 1,

        INVALID = int.MaxValue
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), PossibleValueWritePermission.INVALID)]
    internal enum PossibleValueWritePermission
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Customer")]
        Customer = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Service")]
        Service = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Expert")]
        Expert = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Developer")]
        Developer = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"None")]
        None = 4,

        INVALID = int.MaxValue
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), ReadPermission.INVALID)]
    internal enum ReadPermission
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Customer")]
        Customer = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Expert")]
        Expert = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Service")]
        Service = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Developer")]
        Developer = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"None")]
        None = 4,

        INVALID = int.MaxValue
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), RootMenuReadPermission.INVALID)]
    internal enum RootMenuReadPermission
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Customer")]
        Customer = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Expert")]
        Expert = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Service")]
        Service = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Developer")]
        Developer = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"None")]
        None = 4,

        INVALID = int.MaxValue
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), SubmenuType.INVALID)]
    internal enum SubmenuType
    {
        [System.Runtime.Serialization.EnumMember(Value = @"BasicMenu")]
        BasicMenu = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"ComponentMenu")]
        ComponentMenu = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"ValueList")]
        ValueList = 2,

        INVALID = int.MaxValue
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), ValueCategory.INVALID)]
    internal enum ValueCategory
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Parameter")]
        Parameter = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"LiveValue")]
        LiveValue = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"ManualValue")]
        ManualValue = 2,

        INVALID = int.MaxValue
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "10.5.2.0 (Newtonsoft.Json v13.0.0.0)")]
    [JsonConverter(typeof(SafeStringEnumConverter), WritePermission.INVALID)]
    internal enum WritePermission
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Customer")]
        Customer = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Expert")]
        Expert = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Service")]
        Service = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Developer")]
        Developer = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"None")]
        None = 4,

        INVALID = int.MaxValue
    }
}
