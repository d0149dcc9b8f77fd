namespace Visualization.App.Model.SystemSchema.PageData;

/// <summary>
/// When a format setting of a schema value item applies: always, or depending on its threshold.
/// </summary>
internal enum FormatSettingsKind
{
    Default,
    AboveThreshold,
    BelowThreshold,
    Equals,
}
