// Stand-in for Opc.UaFx's basic types: names, node ids, namespaces, contexts, status codes, data types,
// ranges, units and the data-type attributes.
using System.Collections.Generic;

namespace Opc.UaFx
{
    /// <summary>
    /// A browse name in a namespace; a plain string has no namespace of its own and takes its parent's.
    /// </summary>
    public sealed class OpcName
    {
        public OpcName(string? value, int? namespaceIndex = null)
        {
            Value = value;
            NamespaceIndex = namespaceIndex;
        }

        public string? Value { get; }

        public int? NamespaceIndex { get; }

        public static implicit operator OpcName(string? value) => new OpcName(value);

        public override string ToString() => Value ?? string.Empty;
    }

    /// <summary>
    /// A node id: a string or numeric identifier in a namespace, written "ns=2;s=Machines/..." or "i=85".
    /// </summary>
    public sealed class OpcNodeId
    {
        private readonly object _value;

        public OpcNodeId(string value, int namespaceIndex = 0)
        {
            _value = value;
            NamespaceIndex = namespaceIndex;
        }

        public OpcNodeId(int value, int namespaceIndex = 0)
        {
            _value = value;
            NamespaceIndex = namespaceIndex;
        }

        public int NamespaceIndex { get; }

        public string ValueAsString => _value.ToString()!;

        public override string ToString()
        {
            string ns = NamespaceIndex > 0 ? $"ns={NamespaceIndex};" : string.Empty;
            return ns + (_value is int ? "i=" : "s=") + ValueAsString;
        }
    }

    /// <summary>
    /// A namespace of a node manager.
    /// </summary>
    public sealed class OpcNamespace
    {
        public OpcNamespace(string uri, int index)
        {
            Uri = uri;
            Index = index;
        }

        public string Uri { get; }

        public int Index { get; }

        public OpcName GetName(string name) => new OpcName(name, Index);
    }

    /// <summary>
    /// The context node operations run in; events reported in it are kept by its owner
    /// (a node manager or server). The empty context keeps nothing.
    /// </summary>
    public sealed class OpcContext
    {
        public static readonly OpcContext Empty = new OpcContext(null);

        internal OpcContext(List<OpcReportedEvent>? reportedEvents)
        {
            ReportedEvents = reportedEvents;
        }

        internal List<OpcReportedEvent>? ReportedEvents { get; }
    }

    public static class OpcObjectTypes
    {
        public static readonly OpcNodeId ObjectsFolder = new OpcNodeId(85);
    }

    /// <summary>
    /// The OPC UA status codes used (values as in the OPC UA specification).
    /// </summary>
    public enum OpcStatusCode : uint
    {
        Good = 0x00000000,
        Uncertain = 0x40000000,
        UncertainNoCommunicationLastUsableValue = 0x408F0000,
        UncertainLastUsableValue = 0x40900000,
        BadInternalError = 0x80020000,
        BadNoCommunication = 0x80310000,
        BadWaitingForInitialData = 0x80320000,
        BadOutOfService = 0x808D0000,
        BadNoData = 0x809B0000,
    }

    /// <summary>
    /// The status of a variable's value.
    /// </summary>
    public sealed class OpcStatus
    {
        public OpcStatusCode Code { get; private set; } = OpcStatusCode.Good;

        public void Update(OpcStatusCode code)
        {
            Code = code;
        }
    }

    public enum OpcDataType
    {
        Empty = 0,
        Boolean = 1,
        Bool = Boolean,
        Int32 = 6,
        UInt32 = 7,
        Int64 = 8,
        UInt64 = 9,
        Float = 10,
        Double = 11,
        String = 12,
        DateTime = 13,
        ExtensionObject = 22,
        Integer = 27,
        UInteger = 28,
        DigitalState,
    }

    [Flags]
    public enum OpcAttributeWriteAccess
    {
        None = 0,
    }

    /// <summary>
    /// Event severity from 1 (lowest) to 1000 (highest).
    /// </summary>
    public enum OpcEventSeverity
    {
        Min = 1,
        Medium = 500,
        Max = 1000,
    }

    public sealed class OpcValueRange
    {
        public OpcValueRange(double high, double low)
        {
            High = high;
            Low = low;
        }

        public double High { get; }

        public double Low { get; }
    }

    public sealed class OpcEngineeringUnitInfo
    {
        public OpcEngineeringUnitInfo(string displayName) : this(-1, displayName)
        {
        }

        public OpcEngineeringUnitInfo(long unitId, string displayName)
        {
            UnitId = unitId;
            DisplayName = displayName;
        }

        public long UnitId { get; }

        public string DisplayName { get; }
    }

    public enum OpcEncodingType
    {
        Binary,
    }

    /// <summary>
    /// Marks a class or enum as an OPC UA data type with the given node id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public sealed class OpcDataTypeAttribute : Attribute
    {
        public OpcDataTypeAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum)]
    public sealed class OpcDataTypeEncodingAttribute : Attribute
    {
        public OpcDataTypeEncodingAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public OpcEncodingType Type { get; set; }
    }

    /// <summary>
    /// Names the member that holds the length of an array member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OpcDataTypeMemberLengthAttribute : Attribute
    {
        public OpcDataTypeMemberLengthAttribute(string memberName)
        {
            MemberName = memberName;
        }

        public string MemberName { get; }
    }
}

namespace Opc.UaFx.Advanced
{
    /// <summary>
    /// Opc.UaFx.Advanced is imported by the plug-in but none of its types are used.
    /// </summary>
    internal static class AdvancedNamespace
    {
    }
}
