/*
 * Passes each member straight to the wrapped SerialPort, so Modbus code can use a serial port
 * through the ISerialPortAdapter interface.
 */
using System.IO.Ports;

using ModbusCommunicationManager.Interfaces;

namespace ModbusCommunicationManager.IO.Adapter;

/// <summary>
/// Hands a serial port to a Modbus master as its stream.
/// </summary>
public class SerialPortAdapter : ISerialPortAdapter
{
    private readonly SerialPort _serialPort;

    public SerialPortAdapter(SerialPort serialPort)
    {
        _serialPort = serialPort;
    }

    /// <summary>
    /// SerialPort's own constant, so callers can ask for no timeout without referring to
    /// SerialPort.
    /// </summary>
    public int InfiniteTimeout => SerialPort.InfiniteTimeout;

    public int ReadTimeout
    {
        get => _serialPort.ReadTimeout;
        set => _serialPort.ReadTimeout = value;
    }

    public int WriteTimeout
    {
        get => _serialPort.WriteTimeout;
        set => _serialPort.WriteTimeout = value;
    }

    public bool IsOpen => _serialPort.IsOpen;

    public void Open() => _serialPort.Open();

    public void DiscardInBuffer() => _serialPort.DiscardInBuffer();

    public int Read(byte[] buffer, int offset, int count) => _serialPort.Read(buffer, offset, count);

    public void Write(byte[] buffer, int offset, int count) => _serialPort.Write(buffer, offset, count);

    /// <summary>
    /// Disposing the adapter disposes the serial port it wraps.
    /// </summary>
    public void Dispose() => _serialPort.Dispose();
}
