using log4net;

namespace Communication.Medium;

/// <summary>
/// A byte transport to a legacy controller (serial port or TCP). Received bytes are raised as they
/// arrive from a background reader; framing is left to the caller.
/// </summary>
public interface ICommunicationAdapter : IDisposable
{
    enum ReestablishResult
    {
        Unsupported,
        Success,
        Fail
    }

    event EventHandler<AdapterDataEventArgs> DataReceived;

    ILog Logger { get; set; }

    /// <summary>
    /// Writes the bytes. A broken link is logged, not thrown; the caller notices it by the missing
    /// reply and calls <see cref="ReestablishConnection"/>.
    /// </summary>
    void Send(IReadOnlyList<byte> data);

    /// <summary>
    /// Closes the current link and opens it again with the same settings.
    /// </summary>
    ReestablishResult ReestablishConnection();

    void Close();
}

/// <summary>
/// Bytes received in one read.
/// </summary>
public class AdapterDataEventArgs : EventArgs
{
    public AdapterDataEventArgs(IReadOnlyList<byte> data)
    {
        Data = data;
    }

    public IReadOnlyList<byte> Data { get; }
}
