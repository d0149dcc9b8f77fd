namespace Visualization.App.Model.SystemSchema.PageData;

/// <summary>
/// Font size of a schema value item.
/// </summary>
internal enum FontSize
{
    Default,
    ExtraSmall,
    Small,
    Large,
    ExtraLarge,
}
