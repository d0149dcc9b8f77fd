namespace Communication.Common.Data.Text;

/// <summary>
/// Null-safe helpers for <see cref="ITextId"/>.
/// </summary>
public static class TextIdExtensions
{
    public static bool IsNullOrEmpty(this ITextId textId)
    {
        return textId == null || textId.IsEmpty;
    }
}
