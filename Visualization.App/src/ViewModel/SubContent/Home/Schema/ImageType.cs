namespace Visualization.App.ViewModel.SubContent.Home.Schema;

/// <summary>
/// The format of a schema page's background image as the view shows it; None when the page has
/// no background.
/// </summary>
internal enum ImageType
{
    None,
    Svg,
    Jpeg,
    Png,
    Bitmap,
    Gif,
}
