namespace Visualization.App.View.Helper.ValueConverters
{
    /// <summary>
    /// The form <see cref="GenericValueConverter"/> gives a value in, passed as its binding
    /// parameter.
    /// </summary>
    public enum ConvertType
    {
        /// <summary>The formatted value without its unit.</summary>
        StringNoUnit,

        /// <summary>The formatted value followed by its unit (the default).</summary>
        StringWithUnit,

        /// <summary>Only the unit.</summary>
        OnlyUnit,

        /// <summary>The value as a double.</summary>
        NumericValue,

        /// <summary>The value as a bool.</summary>
        BooleanValue
    }
}
