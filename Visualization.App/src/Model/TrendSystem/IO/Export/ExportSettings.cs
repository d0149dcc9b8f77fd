/*
 * Carries the options for one trend data export: whether to export the selected trend lines or all
 * data, target file paths, sampling interval and time range, checksum handling, culture and file
 * header.
 */
using Common.Data;
using System.Collections.Generic;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Common.ImportExport.Checksum;
using System.Globalization;
using System;

namespace Visualization.App.Model.TrendSystem.IO.Export;

internal class ExportSettings
{
    public enum ExportMode
    {
        SelectedTrendLines,
        AllAvailableData
    }

    public ExportMode Mode { get; set; }
    public Dictionary<string, string> FilePaths { get; set; }
    public TimeSpan ExportInterval { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// Starts as the null range until a caller sets a concrete time span.
    /// </summary>
    public TimeStampRange ExportRange { get; set; } = TimeStampRange.NULL_RANGE;
    /// <summary>
    /// Defaults to appending checksums unless a caller picks another mode.
    /// </summary>
    public ChecksummingCsvExporter.ChecksumMode ChecksumMode { get; set; } = ChecksummingCsvExporter.ChecksumMode.Append;
    public Dictionary<string, string> ResolvedSourceNames { get; set; }
    public CultureInfo CultureInfo { get; set; }
    public FileHeader FileHeaderInfo { get; set; }
}
