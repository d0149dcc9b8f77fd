namespace Communication.Common.Values.Descriptor;

/// <summary>
/// The integer width a signed value has on the controller. No member is 0, so a default
/// (unset) type is never mistaken for a real one.
/// </summary>
public enum IntType
{
    IntType16Bit = 1,
    Int32T = 2,
    Int32 = Int32T,
    IntType32Bit = Int32T,
    Signed = Int32T,
    Int64 = 3,
    ReadOnly = 4,
}
