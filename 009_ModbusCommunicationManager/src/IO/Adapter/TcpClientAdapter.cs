/*
 * Wraps a TcpClient for a Modbus master and applies one timeout to connecting, reading and
 * writing. Reads and writes go through WithTimeout, which turns a socket timeout into
 * TimeoutException, the same exception type a serial port read throws on timeout.
 */
using System.Net.Sockets;

using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;

namespace ModbusCommunicationManager.IO.Adapter;

/// <summary>
/// Hands a TCP connection to a Modbus master as its stream. The timeout bounds the connect, each
/// read and each write; an elapsed one throws TimeoutException, and use before Connect throws
/// InvalidOperationException.
/// </summary>
public class TcpClientAdapter : ITcpClientAdapter
{
    private readonly TcpClient _tcpClient;
    private readonly TimeSpan _timeout;

    public TcpClientAdapter(TcpClient tcpClient, TimeSpan timeout)
    {
        _tcpClient = tcpClient;
        _timeout = timeout;
        // Socket timeouts are in milliseconds: a one-second timeout gives 1000 for both receive
        // and send.
        ReadTimeout = WriteTimeout = (int)timeout.TotalMilliseconds;
    }

    public void Connect(ModbusIpSettings modbusIpSettings)
    {
        var endPoint = modbusIpSettings.ModbusEndPoint;
        _tcpClient.ConnectAsync(endPoint.Address, endPoint.Port).WaitAsync(_timeout).GetAwaiter().GetResult();
    }

    public bool NoDelay
    {
        get => _tcpClient.NoDelay;
        set => _tcpClient.NoDelay = value;
    }

    public int SendBufferSize
    {
        get => _tcpClient.SendBufferSize;
        set => _tcpClient.SendBufferSize = value;
    }

    public int ReceiveBufferSize
    {
        get => _tcpClient.ReceiveBufferSize;
        set => _tcpClient.ReceiveBufferSize = value;
    }

    public int InfiniteTimeout => Timeout.Infinite;

    public int ReadTimeout
    {
        get => _tcpClient.ReceiveTimeout;
        set => _tcpClient.ReceiveTimeout = value;
    }

    public int WriteTimeout
    {
        get => _tcpClient.SendTimeout;
        set => _tcpClient.SendTimeout = value;
    }

    public void DiscardInBuffer()
    {
        NetworkStream stream = _tcpClient.GetStream();
        // Drops only bytes that have already arrived; data arriving later is not waited for.
        while (stream.DataAvailable)
            stream.ReadByte();
    }

    public int Read(byte[] buffer, int offset, int count) =>
        WithTimeout(() => _tcpClient.GetStream().Read(buffer, offset, count));

    public void Write(byte[] buffer, int offset, int count) =>
        WithTimeout(() =>
        {
            _tcpClient.GetStream().Write(buffer, offset, count);
            // count is returned only to fit WithTimeout's Func<int>.
            return count;
        });

    public void Dispose() => _tcpClient.Dispose();

    private static int WithTimeout(Func<int> io)
    {
        try
        {
            return io();
        }
        catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
        {
            throw new TimeoutException(e.Message, e);
        }
    }
}
