namespace Communication.Common.Values.Descriptor;

/// <summary>
/// The integer width an unsigned value has on the controller.
/// </summary>
public enum UIntType
{
    UIntType16Bit = 1,
    UInt32 = 2,
    UIntType32Bit = UInt32,
    Unsigned = UInt32,
    UInt64 = 3,
    ReadOnly = 4,
}
