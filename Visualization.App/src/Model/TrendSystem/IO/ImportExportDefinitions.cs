using System;
using System.ComponentModel;

namespace Visualization.App.Model.TrendSystem.IO;

/// <summary>
/// Definitions for import and export of .trec files
/// </summary>
internal static class ImportExportDefinitions
{
    /// <summary>
    /// Identifier indicating the beginning of an event
    /// </summary>
    public const string EVENT_IDENTIFIER = @"Event";

    /// <summary>
    /// Sequence that indicates the start of a component entry
    /// </summary>
    public const string EVENT_ENTRY_START_SEQUENCE = @"#";

    /// <summary>
    /// Defines how floating values are formatted in a human readable way ;)
    /// </summary>
    public const string FLOAT_VALUE_FORMAT = @"{0:0.##}";

    /// <summary>
    /// Format for timestamps
    /// </summary>
    public const string TIMESTAMP_FORMAT = @"dd.MM.yyyy HH:mm:ss";

    /// <summary>
    /// Format for timestamps with milliseconds
    /// </summary>
    /// <remarks>
    /// Superseded by <see cref="TIMESTAMP_FORMAT"/>, but as we need to ensure to import all possibly generated and exported trend files, this is still required!
    /// </remarks>
    public const string TIMESTAMP_FORMAT_WITH_MS = @"dd.MM.yyyy HH:mm:ss.fff";

    /// <summary>
    /// Indicates in what format the file was generated
    /// </summary>
    public const string FILE_FORMAT_VERSION_HEADER = @"Version";

    /// <summary>
    /// Indicates the file type in the header
    /// </summary>
    public const string FILE_FORMAT_TYPE = @"TREC";

    /// <summary>
    /// The header keys for the complete file
    /// </summary>
    public const string FILE_FORMAT_TYPE_KEY = @"Type";

    /// <summary>
    /// Size of the cache for bulk import
    /// </summary>
    public const int BULK_IMPORT_CACHE_SIZE = 1000;

    /// <summary>
    /// Indicated how many errors of unknown rows must occur before an import is aborted
    /// </summary>
    public const int ABORT_IMPORT_AFTER_UNKNOWN_ROWS = 100;

    /// <summary>
    /// Time between data points after which a data point with the same value will be inserted
    /// implicitly
    /// </summary>
    /// <remarks>
    /// This is required because no more data points are recorded for a value when nothing changes, but we want a more context aware
    /// representation in the UI, thus we add artifical items.
    /// </remarks>
    public static readonly TimeSpan INSERT_EXTRA_ITEM_AFTER_NO_CHANGE_FOR = TimeSpan.FromMilliseconds(120000);

    /// <summary>
    /// Value type names as written in the file; import must match these strings exactly.
    /// </summary>
    internal const string VALUE_TYPE_STR_NUMERIC = @"Numeric";
    internal const string VALUE_TYPE_STR_DIGITAL = @"Digital";
    internal const string VALUE_TYPE_STR_BOOLEAN = @"Boolean";
    internal const string VALUE_TYPE_STR_STRING_KEY = @"StrKey";
    internal const string VALUE_TYPE_STR_STRING_VALUE = @"StrVal";


    /// <summary>
    /// Column header names of the data section of a recording file.
    /// </summary>
    internal struct DataHeaders
    {
        public const string COMPONENT = @"Component";
        public const string ID = @"ID";
        public const string UNIT = @"Unit";
        public const string TYPE = @"ValueType";
        public const string TIMESTAMP = @"Timestamp";
    }

    /// <summary>
    /// Event type and state tokens written to and read from event rows.
    /// </summary>
    public struct ErrorEvents
    {
        public const string EVENT_ERROR_TYPE_INFO = @"Info";
        public const string EVENT_ERROR_TYPE_WARNING = @"Warn";
        public const string EVENT_ERROR_TYPE_ERROR = @"Error";
        public const string EVENT_ERROR_TYPE_ALARM = @"Alarm";

        public const string EVENT_ERROR_STATE_ARRIVED = @"Arrived";

        public const string EVENT_ERROR_STATE_ACKNOWLEDGED = @"Ack";

        public const string EVENT_ERROR_STATE_RESOLVED = @"Resolved";
    }

    /// <summary>
    /// Event token written when the connection to a source was lost.
    /// </summary>
    public struct ConnectionEvents
    {
        public const string EVENT_CONNECTION_LOST = @"ConnectionLost";
    }


    /// <summary>
    /// Marker for trend source code when exporting trend files.
    /// </summary>
    internal const string TREND_CONFIG_BEGIN = @"------BEGIN TREND CONFIG------";

    /// <summary>
    /// Marker for trend source code when exporting trend files.
    /// </summary>
    internal const string TREND_CONFIG_END = @"------END TREND CONFIG------";
}
