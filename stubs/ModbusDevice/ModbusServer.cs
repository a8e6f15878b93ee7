// Stand-in for Modbus field devices (inverters, meters, charge points): answers Modbus requests
// (FC 3, 4, 6, 16, 23) from a RegisterImage, over Modbus TCP and over Modbus RTU or ASCII on a
// serial device.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ModbusDevice;

public class ModbusServer
{
    private const byte IllegalFunction = 1;
    private const byte IllegalDataAddress = 2;
    private const byte IllegalDataValue = 3;

    private readonly RegisterImage _image;
    private readonly TextWriter _log;
    private int _connections;

    public ModbusServer(RegisterImage image, TextWriter log)
    {
        _image = image;
        _log = log;
    }

    /// <summary>
    /// Answers one request PDU (function code and data) for a unit; the reply is a PDU too.
    /// </summary>
    public byte[] Handle(byte unit, byte[] pdu)
    {
        if (pdu.Length < 5)
        {
            return Exception(pdu.Length > 0 ? pdu[0] : (byte)0, IllegalDataValue);
        }

        var function = pdu[0];
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        var value = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        switch (function)
        {
            case 3:
            case 4:
                return ReadRegisters(unit, function, function == 3 ? 'H' : 'I', address, value);
            case 6:
                WriteRegisters(unit, address, [value]);
                return pdu[..5];
            case 16:
                if (!TryGetValues(pdu, 5, value, out var values))
                {
                    return Exception(function, IllegalDataValue);
                }

                WriteRegisters(unit, address, values);
                return pdu[..5];
            case 23:
                if (pdu.Length < 10 || !TryGetValues(pdu, 9, BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(7)), out var writeValues))
                {
                    return Exception(function, IllegalDataValue);
                }

                // The write is done before the read.
                WriteRegisters(unit, BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(5)), writeValues);
                return ReadRegisters(unit, function, 'H', address, value);
            default:
                return Exception(function, IllegalFunction);
        }
    }

    private byte[] ReadRegisters(byte unit, byte function, char type, ushort address, ushort count)
    {
        if (count is < 1 or > 125)
        {
            return Exception(function, IllegalDataValue);
        }

        var values = _image.Read(unit, type, address, count);
        if (values == null)
        {
            return Exception(function, IllegalDataAddress);
        }

        var reply = new byte[2 + 2 * count];
        reply[0] = function;
        reply[1] = (byte)(2 * count);
        for (var i = 0; i < count; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + 2 * i), values[i]);
        }

        return reply;
    }

    private static bool TryGetValues(byte[] pdu, int byteCountIndex, ushort count, out ushort[] values)
    {
        values = new ushort[count];
        if (count is < 1 or > 123 || pdu.Length < byteCountIndex + 1 + 2 * count || pdu[byteCountIndex] != 2 * count)
        {
            return false;
        }

        for (var i = 0; i < count; i++)
        {
            values[i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(byteCountIndex + 1 + 2 * i));
        }

        return true;
    }

    private void WriteRegisters(byte unit, ushort address, ushort[] values)
    {
        _image.Write(unit, 'H', address, values);
        for (var i = 0; i < values.Length; i++)
        {
            _log.WriteLine($"write unit {unit} H {address + i} = {values[i]} (0x{values[i]:X4})");
        }
    }

    private static byte[] Exception(byte function, byte code) => [(byte)(function | 0x80), code];

    /// <summary>The Modbus TCP connections accepted so far.</summary>
    public int Connections => _connections;

    /// <summary>
    /// Modbus TCP: MBAP header (transaction, protocol 0, length, unit) before each PDU.
    /// </summary>
    public async Task ServeTcpAsync(TcpListener listener)
    {
        // Replies come from the thread pool. Run in-process next to clients that wait on it with
        // blocking reads (the tests), enough threads from the start keep them within the clients'
        // 1 s timeout.
        ThreadPool.SetMinThreads(32, 32);
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            Interlocked.Increment(ref _connections);
            _ = Task.Run(() => ServeTcpClientAsync(client));
        }
    }

    private async Task ServeTcpClientAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[7];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                    if (length < 2 || length > 254)
                    {
                        return;
                    }

                    var pdu = new byte[length - 1];
                    await stream.ReadExactlyAsync(pdu);
                    var reply = Handle(header[6], pdu);
                    var frame = new byte[7 + reply.Length];
                    header.AsSpan(0, 4).CopyTo(frame);
                    BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
                    frame[6] = header[6];
                    reply.CopyTo(frame, 7);
                    await stream.WriteAsync(frame);
                }
            }
            catch (Exception e) when (e is EndOfStreamException or IOException)
            {
                // The client closed the connection.
            }
        }
    }

    /// <summary>
    /// Modbus RTU on a serial device opened as a file (a tty or a pty from socat): a frame is
    /// unit, PDU and CRC16 (low byte first) and ends when the line stays silent.
    /// </summary>
    public void ServeRtu(string devicePath, int silenceMs = 20) => ServeSerial(devicePath, silenceMs, AnswerRtu);

    /// <summary>
    /// Modbus ASCII on a serial device: a frame is ':', then unit, PDU and LRC as hex pairs, then
    /// CRLF; it too ends when the line stays silent. Replies start with '>', as the ABL eMH1's do.
    /// </summary>
    public void ServeAscii(string devicePath, int silenceMs = 20) => ServeSerial(devicePath, silenceMs, AnswerAscii);

    private void ServeSerial(string devicePath, int silenceMs, Func<byte[], byte[]?> answer)
    {
        using var port = new FileStream(devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
        var received = new List<byte>();
        var lastByte = DateTime.UtcNow;
        var reader = new Thread(() =>
        {
            var buffer = new byte[256];
            while (true)
            {
                int count;
                try
                {
                    count = port.Read(buffer, 0, buffer.Length);
                }
                catch (IOException e)
                {
                    _log.WriteLine($"{devicePath} closed: {e.Message}");
                    Environment.Exit(1);
                    return;
                }

                if (count == 0)
                {
                    Thread.Sleep(silenceMs);
                    continue;
                }

                lock (received)
                {
                    received.AddRange(buffer.AsSpan(0, count));
                    lastByte = DateTime.UtcNow;
                }
            }
        }) { IsBackground = true };
        reader.Start();

        while (true)
        {
            Thread.Sleep(Math.Max(1, silenceMs / 4));
            byte[] frame;
            lock (received)
            {
                if (received.Count == 0 || (DateTime.UtcNow - lastByte).TotalMilliseconds < silenceMs)
                {
                    continue;
                }

                frame = received.ToArray();
                received.Clear();
            }

            if (answer(frame) is { } reply)
            {
                port.Write(reply);
                port.Flush();
            }
        }
    }

    /// <summary>The RTU reply to a frame; a wrong CRC, broadcasts and units not in the image get none.</summary>
    public byte[]? AnswerRtu(byte[] frame)
    {
        if (frame.Length < 4 || Crc16(frame.AsSpan(0, frame.Length - 2)) != BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(frame.Length - 2))
            || frame[0] == 0 || !_image.HasUnit(frame[0]))
        {
            return null;
        }

        var reply = Handle(frame[0], frame[1..^2]);
        var answer = new byte[reply.Length + 3];
        answer[0] = frame[0];
        reply.CopyTo(answer, 1);
        BinaryPrimitives.WriteUInt16LittleEndian(answer.AsSpan(answer.Length - 2), Crc16(answer.AsSpan(0, answer.Length - 2)));
        return answer;
    }

    /// <summary>The ASCII reply to a frame; a malformed frame, a wrong LRC, broadcasts and units not in the image get none.</summary>
    public byte[]? AnswerAscii(byte[] frame)
    {
        var text = Encoding.ASCII.GetString(frame);
        byte[] message;
        try
        {
            message = text.StartsWith(':') && text.EndsWith("\r\n") ? Convert.FromHexString(text[1..^2]) : [];
        }
        catch (FormatException)
        {
            return null;
        }

        if (message.Length < 3 || Lrc(message) != 0 || message[0] == 0 || !_image.HasUnit(message[0]))
        {
            return null;
        }

        byte[] reply = [message[0], .. Handle(message[0], message[1..^1])];
        return Encoding.ASCII.GetBytes(">" + Convert.ToHexString([.. reply, Lrc(reply)]) + "\r\n");
    }

    /// <summary>The two's complement of the byte sum; over a message with its LRC it is 0.</summary>
    public static byte Lrc(byte[] data) => (byte)-data.Sum(b => b);

    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
        }

        return crc;
    }
}
