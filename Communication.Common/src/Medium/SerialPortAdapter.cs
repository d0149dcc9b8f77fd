/*
 * Opens a serial port with fixed line settings and hands its base stream to the shared reader. The
 * constructor opens the port right away, so a port that cannot be opened throws there.
 */
using System.IO.Ports;

namespace Communication.Medium;

/// <summary>
/// Serial link to a controller (COMx on Windows, /dev/tty* elsewhere).
/// </summary>
public class SerialPortAdapter : AbstractStreamAdapter
{
    private readonly string _portName;
    private readonly int _baudRate;
    private readonly int _bits;
    private readonly Parity _parity;
    private readonly StopBits _stopBits;
    private readonly TimeSpan _readTimeout;
    private SerialPort _port;

    public SerialPortAdapter(string portName, int baudRate, int bits, Parity parity, StopBits stopBits, TimeSpan readTimeout)
    {
        _portName = portName ?? throw new ArgumentNullException(nameof(portName));
        _baudRate = baudRate;
        _bits = bits;
        _parity = parity;
        _stopBits = stopBits;
        _readTimeout = readTimeout;
        Open();
    }

    protected override string Name => "Serial " + _portName;

    protected override Stream OpenStream()
    {
        // The read and write timeouts both come from the single readTimeout argument. A read that
        // times out is skipped by the base read loop.
        var port = new SerialPort(_portName, _baudRate, _parity, _bits, _stopBits)
        {
            ReadTimeout = (int)_readTimeout.TotalMilliseconds,
            WriteTimeout = (int)_readTimeout.TotalMilliseconds,
        };
        try
        {
            port.Open();
        }
        catch
        {
            // The port is disposed before rethrowing, because it is not yet stored in the field
            // that CloseLink clears.
            port.Dispose();
            throw;
        }

        _port = port;
        return port.BaseStream;
    }

    protected override void CloseLink()
    {
        _port?.Dispose();
        _port = null;
    }
}
