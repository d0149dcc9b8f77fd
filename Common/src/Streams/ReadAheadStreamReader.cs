namespace Common.Streams;

/// <summary>
/// Reads a <see cref="StreamReader"/> line by line and can look one line ahead. Each line is reported through
/// <see cref="OnReadLine"/> when it is taken from the stream (by <c>ReadLine(false)</c> or by <see cref="PeekLine"/>);
/// a handler may read the lines that follow with <c>ReadLine(true)</c>, which reports nothing, and may
/// <see cref="Disable"/> the reader, which then acts as if the stream had ended, the line in hand included.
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
    /// Raised once for each line taken from the stream, except those read with <c>ReadLine(true)</c>.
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

        if (_hasPeekedLine)
        {
            string peekedLine = _peekedLine;
            _peekedLine = null;
            _hasPeekedLine = false;
            return peekedLine;
        }

        return suppressEvent ? _reader.ReadLine() : TakeLine();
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
            _peekedLine = TakeLine();
            _hasPeekedLine = !_isDisabled;
        }

        return _peekedLine;
    }

    private string TakeLine()
    {
        string line = _reader.ReadLine();
        if (line != null)
        {
            OnReadLine?.Invoke(line);
        }

        return _isDisabled ? null : line;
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
