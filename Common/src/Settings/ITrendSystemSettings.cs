namespace Common.Settings;

/// <summary>
/// Trend recording, its cache, its export folders and automatic exports, and the chart axes.
/// </summary>
public interface ITrendSystemSettings
{
    /// <summary>In milliseconds.</summary>
    int RequestInterval { get; set; }

    string DefaultTrendExportDirectory { get; set; }

    string DefaultTrendConfigurationsDirectory { get; set; }

    string AutoTrendExportDirectory { get; set; }

    TimeSpan TrendCacheMaxAge { get; set; }

    long TrendCacheMaxSizeMb { get; set; }

    TimeSpan LastUsedExportInterval { get; set; }

    TimeSpan AutoExportInterval { get; set; }

    bool IsAutoExportOnErrorsEnabled { get; set; }

    TimeSpan AutoExportOnErrorsIncludeBefore { get; set; }

    TimeSpan AutoExportOnErrorsIncludeAfter { get; set; }

    double HorizontalAxisIntervalLength { get; set; }

    double VerticalAxisIntervalLength { get; set; }
}
