namespace Communication.Legacy.ProtocolImpl;

/// <summary>Reply to a ping (empty payload).</summary>
internal struct PingReply
{
}

/// <summary>Echo request and reply: the controller sends the text back.</summary>
internal struct Echo
{
    public string Text;
}

/// <summary>Setting the system time gets no reply; this stands for the sent request.</summary>
internal struct SetSystemTimeReply
{
}

/// <summary>Request of the internal counters array (no fields).</summary>
internal struct GetCountersArrayCall
{
}

/// <summary>Tells the controller that received error entries were duplicates (no fields).</summary>
internal struct NotifyErrorDuplicatesCall
{
}
