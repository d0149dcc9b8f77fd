namespace Communication.Legacy.ProtocolImpl;

/// <summary>
/// The value 0 is not a single error id; it addresses all errors.
/// </summary>
internal struct AcknowledgeErrorCall
{
    // Warning: CANNOT be 0 (otherwise: all)
    public short ErrorId;
}

internal struct AcknowledgeErrorReply
{
    public short ErrorId;
}
