namespace Visualization.App.Model.TrendSystem;

/// <summary>
/// A trend line of a string selection value: the recorded number is the option key, which this
/// line turns back into the option's text.
/// </summary>
internal interface IStringListTrendLine : ITrendLine
{
    /// <summary>
    /// The text of the option with the given key, or null if the value has no such option.
    /// </summary>
    string ResolveValue(int key);
}
