// Stands in for the NModbus library (not served by the package registry): the Modbus TCP (MBAP
// header), RTU (CRC16) and ASCII (LRC) framings of a request and its reply.
using System.Text;

using NModbus.IO;

namespace NModbus;

internal sealed class IpMaster(IStreamResource stream) : ModbusMaster(stream)
{
    private ushort _transactionId;

    protected override byte[] Exchange(byte slave, byte[] pdu)
    {
        ushort id = ++_transactionId;
        int length = pdu.Length + 1;
        byte[] frame = [(byte)(id >> 8), (byte)id, 0, 0, (byte)(length >> 8), (byte)length, slave, .. pdu];
        Stream.Write(frame, 0, frame.Length);
        while (true)
        {
            byte[] header = ReadExactly(7);
            int replyLength = header[4] << 8 | header[5];
            if (replyLength < 2)
                throw new IOException($"Unexpected byte count in MBAP header: {replyLength}.");
            byte[] reply = ReadExactly(replyLength - 1);
            // A late reply to an earlier, timed-out request is skipped.
            if ((header[0] << 8 | header[1]) == id)
                return reply;
        }
    }
}

internal sealed class RtuMaster(IStreamResource stream) : ModbusMaster(stream)
{
    internal static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
        }

        return crc;
    }

    protected override byte[] Exchange(byte slave, byte[] pdu)
    {
        byte[] message = [slave, .. pdu];
        ushort crc = Crc16(message);
        byte[] frame = [.. message, (byte)crc, (byte)(crc >> 8)];
        Stream.Write(frame, 0, frame.Length);

        // Slave, function and the first data byte tell how long the rest of the reply is.
        byte[] head = ReadExactly(3);
        int rest = (head[1] & 0x80) != 0 ? 0 : head[1] is 1 or 2 or 3 or 4 or 23 ? head[2] : 3;
        byte[] reply = [.. head, .. ReadExactly(rest + 2)];
        if (Crc16(reply.AsSpan(0, reply.Length - 2)) != (reply[^2] | reply[^1] << 8))
            throw new IOException("CRC error in RTU reply.");
        if (reply[0] != slave)
            throw new IOException($"Reply from slave {reply[0]} instead of {slave}.");
        return reply[1..^2];
    }
}

internal sealed class AsciiMaster(IStreamResource stream) : ModbusMaster(stream)
{
    private static byte Lrc(IEnumerable<byte> data) => (byte)-data.Sum(b => b);

    protected override byte[] Exchange(byte slave, byte[] pdu)
    {
        byte[] message = [slave, .. pdu];
        byte[] frame = Encoding.ASCII.GetBytes(":" + Convert.ToHexString([.. message, Lrc(message)]) + "\r\n");
        Stream.Write(frame, 0, frame.Length);

        var line = new List<byte>();
        while (line.Count < 2 || line[^2] != '\r' || line[^1] != '\n')
            line.Add(ReadExactly(1)[0]);
        string text = Encoding.ASCII.GetString(line.ToArray()).TrimEnd();
        int start = text.IndexOfAny([':', '>']); // '>' from boxes that answer with it (ABL eMH1)
        byte[] reply;
        try
        {
            reply = Convert.FromHexString(text[(start + 1)..]);
        }
        catch (FormatException e)
        {
            throw new IOException("Malformed ASCII reply.", e);
        }

        if (start < 0 || reply.Length < 3 || Lrc(reply[..^1]) != reply[^1])
            throw new IOException("LRC error in ASCII reply.");
        if (reply[0] != slave)
            throw new IOException($"Reply from slave {reply[0]} instead of {slave}.");
        return reply[1..^1];
    }
}
