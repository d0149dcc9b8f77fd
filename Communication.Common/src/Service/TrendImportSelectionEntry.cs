using Communication.Common.Api.Requests.Errors;
using Communication.Common.Data;

namespace Communication.Common.Service
{
    /// <summary>
    /// One trend recording found in an import, offered to the user to choose from.
    /// </summary>
    public class TrendImportSelectionEntry
    {
        public string Directory { get; init; }

        /// <summary>
        /// False when the recording cannot be imported; <see cref="IsOutdatedFormat"/> tells why.
        /// </summary>
        public bool IsSupported { get; init; }
        public bool IsOutdatedFormat { get; init; }

        public DateTime StartTimestamp { get; init; }
        public DateTime? StopTimestamp { get; init; }

        /// <summary>
        /// Why the recording was ended: a configuration change, a data format change or an error.
        /// </summary>
        public bool HasConfigChanged { get; init; }
        public DataFormatVersionChange DataFormatVersionChanged { get; init; }
        public ErrorLogEntry ErrorLogEntry { get; init; }
    }
}
