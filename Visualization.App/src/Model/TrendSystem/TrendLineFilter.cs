namespace Visualization.App.Model.TrendSystem;

/// <summary>
/// Selects which trend lines or components a trend data source hands out.
/// </summary>
public enum TrendLineFilter
{
    /// <summary>Every line, without a visibility check.</summary>
    None,

    /// <summary>Only lines the current user may see.</summary>
    OnlyVisible,

    /// <summary>Only visible digital and boolean lines.</summary>
    OnlyVisibleBinary,

    /// <summary>The lines that are recorded (and exported).</summary>
    Recording,
}
