/*
 * Exception that reports which value ID lacks scaling information and whether it is a current
 * value.
 */
namespace Communication.Legacy;

public class MissingScalingInformationException : Exception
{
    public MissingScalingInformationException(string message, int valueId, bool isCurrentValue) : base(message)
    {
        ValueId = valueId;
        IsCurrentValue = isCurrentValue;
    }

    /// <summary>
    /// Both properties stay settable after construction.
    /// </summary>
    public int ValueId { get; set; }
    public bool IsCurrentValue { get; set; }
}
