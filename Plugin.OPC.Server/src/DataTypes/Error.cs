/*
 * Defines the OPC data types for an error log entry: the error record, its group, its severity and
 * the flags that describe what happened to it. They are filled from the application's error log
 * model by ErrorLogEventNode.
 */
using Opc.UaFx;

namespace Plugin.OPC.Server.DataTypes
{
    [OpcDataType("ns=2;s=Error")]
    [OpcDataTypeEncoding("ns=2;s=Error.Binary", Type = OpcEncodingType.Binary)]
    public class Error
    {
        public int ErrorId { get; set; }

        public string? ErrorPath { get; set; }

        public ErrorGroup Group { get; set; }

        public ErrorSeverity ErrorSeverity { get; set; }

        public bool IsSolved { get; set; }

        public bool IsAcknowledged { get; set; }

        public string? Message { get; set; }
    }

    /// <summary>
    /// Unknown (0) covers any source group that has no match.
    /// </summary>
    [OpcDataType("ns=2;s=ErrorGroup")]
    [OpcDataTypeEncoding("ns=2;s=ErrorGroup.Binary", Type = OpcEncodingType.Binary)]
    public enum ErrorGroup
    {
        Unknown = 0,
        Boiler = 1,
        Delivery = 2,
        Environment = 3,
        Hydraulics = 4,
        Modules = 5,
        Connect = 6,
        Update = 7,
        Facility = 8,
        MaterialFeed = 9
    }

    /// <summary>
    /// A bitmask, so values combine; for example, Created plus Acknowledged is 0x3.
    /// </summary>
    [OpcDataType("ns=2;s=ErrorLogEventFlags")]
    [OpcDataTypeEncoding("ns=2;s=ErrorLogEventFlags.Binary", Type = OpcEncodingType.Binary)]
    [System.Flags]
    public enum ErrorLogEventFlags
    {
        None = 0,
        Created = 0x1,
        Acknowledged = 0x2,
        Solved = 0x4,
        Deleted = 0x8,
    }

    /// <summary>
    /// Ordered by rising severity from 0 to 4, with Unknown as the fallback.
    /// </summary>
    [OpcDataType("ns=2;s=ErrorSeverity")]
    [OpcDataTypeEncoding("ns=2;s=ErrorSeverity.Binary", Type = OpcEncodingType.Binary)]
    public enum ErrorSeverity
    {
        Unknown = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        Alarm = 4
    }
}
