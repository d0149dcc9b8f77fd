/*
 * Describes metadata attached to exported files. The trend subtype is built from a base instance
 * and adds trend-format details, including parsing its format version string into an enum value.
 */
using System;
using System.Runtime.CompilerServices;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Data;
using Communication.Common.Data.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Data.Shared.Dto;

public class FileExportMetaData
{
    /// <summary>
    /// Defaults to the Unix epoch rather than DateTime.MinValue, so an unset timestamp reads as
    /// 1970-01-01.
    /// </summary>
    public DateTime ExportTimestamp { get; set; } = DateTime.UnixEpoch;

    public string JobNumber { get; set; }

    public CustomerInformation Customer { get; set; }

    public string FacilityId { get; set; }

    public string BelsaviaId { get; set; }
}

public class TrendFileExportMetaData : FileExportMetaData
{
    public string FormatVersion { get; set; }
    public DataFormatVersionChange FormatVersionChange { get; set; }

    public TrendDataEntryTimestampType TimestampType { get; set; }

    public DateTime StartTimestamp { get; set; }
    public DateTime? StopTimestamp { get; set; }
    public bool IsBackup { get; set; }

    public IReadOnlyDictionary<int, string> KeyMappings { get; set; }

    public bool HasConfigurationChanged { get; set; }

    public ErrorLogEntry ErrorLogEntry { get; set; }

    /// <summary>
    /// Copies only the five shared fields from the base instance, and the trend-specific properties
    /// stay at their defaults until set. A null argument throws on the first member access.
    /// </summary>
    public TrendFileExportMetaData(FileExportMetaData @base)
    {
        ExportTimestamp = @base.ExportTimestamp;
        JobNumber = @base.JobNumber;
        Customer = @base.Customer;
        FacilityId = @base.FacilityId;
        BelsaviaId = @base.BelsaviaId;
    }

    /// <summary>
    /// Comparison is exact after upper-casing, with no trimming. Null, blank, "1" or "1.0" give
    /// V1_0, and "2" or "2.0" give V2_0. Inputs such as " 2" or "2.1" give Undefined and return
    /// false.
    /// </summary>
    public bool TryParseFormatVersionString(out TrendDataEntryFormatVersion formatVersion)
    {
        string upperCaseVersionString = FormatVersion?.ToUpperInvariant();
        // Default to "1.0" if not specified!
        if (string.IsNullOrWhiteSpace(upperCaseVersionString) || upperCaseVersionString == "1.0" || upperCaseVersionString == "1")
        {
            formatVersion = TrendDataEntryFormatVersion.V1_0;
            return true;
        }

        if (upperCaseVersionString == "2.0" || upperCaseVersionString == "2")
        {
            formatVersion = TrendDataEntryFormatVersion.V2_0;
            return true;
        }

        formatVersion = TrendDataEntryFormatVersion.Undefined;
        return false;
    }
}
