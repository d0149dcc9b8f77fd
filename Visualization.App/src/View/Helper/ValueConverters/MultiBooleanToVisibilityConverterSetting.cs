namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// How <see cref="MultiBooleanToVisibilityConverter"/> combines its bool values, passed as its
    /// binding parameter. A false result is Collapsed, or Hidden for the *Hidden settings; the
    /// *Inverted settings show the element when the combination is false.
    /// </summary>
    public enum MultiBooleanToVisibilityConverterSetting
    {
        OperatorAnd,
        OperatorOr,
        OperationOrHidden,
        OperatorAndHidden,
        OperatorAndInverted,
        OperatorOrInverted
    }
}
