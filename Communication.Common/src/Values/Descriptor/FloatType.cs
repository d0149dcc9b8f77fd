namespace Communication.Common.Values.Descriptor;

/// <summary>
/// How a floating point value is represented on the controller; Double is the default.
/// </summary>
public enum FloatType
{
    Double = 0,
    Default = Double,
    Normal = Double,
    Float,
    FloatType100th,
    Undefined,
    ReadOnly,
}
