namespace Common.Streams;

/// <summary>
/// Reads a <see cref="StreamReader"/> line by line and can look one line ahead. A line handed out by
/// <c>ReadLine(false)</c> is first reported through <see cref="OnReadLine"/>; a handler may read the lines that follow
/// with <c>ReadLine(true)</c>, which reports nothing, and may <see cref="Disable"/> the reader, which then acts as if the
/// stream had ended, the line in hand included.
/// </summary>
public sealed class ReadAheadStreamReader : IDisposable
{
    private readonly StreamReader _reader;
    private string _peekedLine;
    private bool _hasPeekedLine;
    private bool _isDisabled;

    public ReadAheadStreamReader(StreamReader reader)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    }

    /// <summary>
    /// Raised for each line consumed by <c>ReadLine(false)</c>, not for peeked lines.
    /// </summary>
    public event Action<string> OnReadLine;

    /// <summary>
    /// Consumes the next line (the peeked one first). Null at the end of the stream or once disabled.
    /// </summary>
    public string ReadLine(bool suppressEvent)
    {
        if (_isDisabled)
        {
            return null;
        }

        string line;
        if (_hasPeekedLine)
        {
            line = _peekedLine;
            _peekedLine = null;
            _hasPeekedLine = false;
        }
        else
        {
            line = _reader.ReadLine();
        }

        if (line != null && !suppressEvent)
        {
            OnReadLine?.Invoke(line);
            if (_isDisabled)
            {
                return null;
            }
        }

        return line;
    }

    /// <summary>
    /// The line the next <see cref="ReadLine"/> returns, without consuming it.
    /// </summary>
    public string PeekLine()
    {
        if (_isDisabled)
        {
            return null;
        }

        if (!_hasPeekedLine)
        {
            _peekedLine = _reader.ReadLine();
            _hasPeekedLine = true;
        }

        return _peekedLine;
    }

    public void Disable()
    {
        _isDisabled = true;
    }

    public void Close()
    {
        _reader.Close();
    }

    public void Dispose()
    {
        _reader.Dispose();
    }
}
