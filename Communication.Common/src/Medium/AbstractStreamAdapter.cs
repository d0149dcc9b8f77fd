/*
 * Runs one link at a time. Open asks the subclass for a stream and starts a background thread that
 * reads it in chunks of up to 1024 bytes, raising DataReceived for each chunk. Send writes through
 * the current stream. Close disposes the stream and the subclass link, then waits briefly for the
 * reader. ReestablishConnection closes the link and opens it again. A lock guards the stream and
 * thread fields.
 */
using log4net;

namespace Communication.Medium;

/// <summary>
/// Shared part of the adapters: a stream opened by the subclass, a background reader thread that
/// raises <see cref="DataReceived"/>, and reopening on request.
/// </summary>
public abstract class AbstractStreamAdapter : ICommunicationAdapter
{
    private readonly object _lock = new();
    private Stream _stream;
    private Thread _reader;
    /// <summary>
    /// Set before the stream is disposed, so the reader's error from the closed stream is not
    /// logged as a failure.
    /// </summary>
    private bool _closed;

    public event EventHandler<AdapterDataEventArgs> DataReceived;

    public ILog Logger { get; set; } = Logging.Logger.Default();

    /// <summary>
    /// Opens the link and returns its stream; throws when the link cannot be opened.
    /// </summary>
    protected abstract Stream OpenStream();

    /// <summary>
    /// Releases what <see cref="OpenStream"/> opened besides the stream itself.
    /// </summary>
    protected abstract void CloseLink();

    protected abstract string Name { get; }

    /// <summary>
    /// Subclasses call this at the end of their constructor, so a link that cannot be opened throws
    /// from the constructor.
    /// </summary>
    protected void Open()
    {
        lock (_lock)
        {
            _stream = OpenStream();
            _closed = false;
            // The thread reads the stream it was started for, not the field, which Close sets to
            // null.
            var stream = _stream;
            _reader = new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "Medium " + Name };
            _reader.Start();
        }
    }

    private void ReadLoop(Stream stream)
    {
        var buffer = new byte[1024];
        while (true)
        {
            int count;
            try
            {
                count = stream.Read(buffer, 0, buffer.Length);
            }
            catch (TimeoutException)
            {
                // A read timeout only means no bytes have arrived yet, so reading goes on.
                continue;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                if (!_closed)
                {
                    Logger.Warn($"[{Name}] Reading failed: {e.Message}");
                }
                return;
            }

            if (count <= 0)
            {
                Logger.Warn($"[{Name}] Link closed by the other side.");
                return;
            }

            // The buffer is reused for the next read, so each event gets its own copy of the bytes
            // read.
            DataReceived?.Invoke(this, new AdapterDataEventArgs(buffer.AsSpan(0, count).ToArray()));
        }
    }

    public void Send(IReadOnlyList<byte> data)
    {
        try
        {
            Stream stream;
            // The write runs outside the lock, so Close can go ahead while it is under way. A
            // stream closed meanwhile ends in one of the caught exceptions.
            lock (_lock)
            {
                stream = _stream;
            }
            if (stream == null)
            {
                Logger.Warn($"[{Name}] Not sent: the link is closed.");
                return;
            }
            stream.Write(data as byte[] ?? data.ToArray());
            stream.Flush();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException or TimeoutException)
        {
            Logger.Warn($"[{Name}] Sending failed: {e.Message}");
        }
    }

    public ICommunicationAdapter.ReestablishResult ReestablishConnection()
    {
        Close();
        try
        {
            Open();
            Logger.Info($"[{Name}] Link reopened.");
            return ICommunicationAdapter.ReestablishResult.Success;
        }
        catch (Exception e)
        {
            Logger.Warn($"[{Name}] Reopening the link failed: {e.Message}");
            return ICommunicationAdapter.ReestablishResult.Fail;
        }
    }

    public void Close()
    {
        Thread reader;
        lock (_lock)
        {
            _closed = true;
            reader = _reader;
            _reader = null;
            try
            {
                _stream?.Dispose();
                CloseLink();
            }
            catch (Exception e)
            {
                Logger.Warn($"[{Name}] Closing failed: {e.Message}");
            }
            _stream = null;
        }

        // Joining from the reader thread itself would wait on itself, as happens when a
        // DataReceived handler calls Close. The join waits at most two seconds.
        if (reader != null && reader != Thread.CurrentThread)
        {
            reader.Join(TimeSpan.FromSeconds(2));
        }
    }

    public void Dispose()
    {
        Close();
        GC.SuppressFinalize(this);
    }
}
