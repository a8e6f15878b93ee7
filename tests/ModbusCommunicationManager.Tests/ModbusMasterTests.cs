/*
 * Tests the Modbus masters against hand-written peers: a loopback TCP peer that decodes each
 * request PDU and sends back whatever a handler returns, and a fake serial port that replays given
 * RTU replies. The tests cover register writes and reads, exception and short replies, timeouts,
 * CRC checking and the sharing of one RTU master per bus.
 */
using System.Net;
using System.Net.Sockets;

using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.IO.Adapter;
using ModbusCommunicationManager.Settings;

using NModbus;

namespace ModbusCommunicationManager.Tests;

public class ModbusMasterTests
{
    private static ModbusCommunicationManager CreateManager(SerialPortCreator serialPortCreator = null) =>
        new(serialPortCreator ?? (_ => throw new NotSupportedException()),
            (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));

    /// <summary>
    /// Accepts one client and then stops listening. The MBAP length field counts the unit id plus
    /// the PDU, so a length of 6 means a 5-byte PDU. The header is echoed with only its low length
    /// byte changed, and a null reply sends nothing.
    /// </summary>
    private static ISecureModbusMaster ConnectToPeer(ModbusCommunicationManager manager, Func<byte[], byte[]> handle)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            using TcpClient client = listener.AcceptTcpClient();
            listener.Stop();
            NetworkStream stream = client.GetStream();
            byte[] header = new byte[7];
            while (true)
            {
                stream.ReadExactly(header);
                byte[] pdu = new byte[(header[4] << 8 | header[5]) - 1];
                stream.ReadExactly(pdu);
                byte[] reply = handle(pdu);
                if (reply == null)
                    continue;
                header[5] = (byte)(reply.Length + 1);
                stream.Write([.. header, .. reply]);
            }
        });
        return manager.CreateModbusIP(new ModbusIpSettings((IPEndPoint)listener.LocalEndpoint, false));
    }

    [Fact]
    public void IpMasterWritesAndReadsHoldingRegisters()
    {
        ushort[] registers = new ushort[16];
        using var manager = CreateManager();
        using ISecureModbusMaster master = ConnectToPeer(manager, pdu =>
        {
            // Start and count are big-endian; for function 16 the values begin at byte 6, after
            // the byte count, and the reply echoes the function, start and count.
            int start = pdu[1] << 8 | pdu[2], count = pdu[3] << 8 | pdu[4];
            if (pdu[0] == 16)
            {
                for (int i = 0; i < count; i++)
                    registers[start + i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                return pdu[..5];
            }

            // Any other request is answered as a function 3 read, high byte first.
            return [3, (byte)(2 * count), .. registers[start..(start + count)].SelectMany(r => new[] { (byte)(r >> 8), (byte)r })];
        });

        master.WriteMultipleRegisters(1, 4, [0x1234, 7]);

        // Writing 0x1234 and 7 at addresses 4 and 5, then reading three registers from 3, gives 0,
        // 0x1234 and 7.
        Assert.Equal(new ushort[] { 0, 0x1234, 7 }, master.ReadHoldingRegisters(1, 3, 3));
    }

    [Fact]
    public void ExceptionReplyGivesSlaveExceptionAndShortReplyAnUnexpectedByteCount()
    {
        // A request starting at 1 gets exception code 2; any other request gets two data bytes,
        // although two registers need four.
        using var manager = CreateManager();
        using ISecureModbusMaster master = ConnectToPeer(manager, pdu => pdu[2] == 1 ? [0x83, 2] : [3, 2, 0, 1]);

        Assert.Throws<SlaveException>(() => master.ReadHoldingRegisters(1, 1, 2));
        Assert.Contains("Unexpected byte count", Assert.Throws<IOException>(() => master.ReadHoldingRegisters(1, 2, 2)).Message);
    }

    [Fact]
    public void SilentPeerGivesTimeoutException()
    {
        using var manager = CreateManager();
        using ISecureModbusMaster master = ConnectToPeer(manager, _ => null);

        // The peer never replies, so the read times out.
        Assert.Throws<TimeoutException>(() => master.ReadHoldingRegisters(1, 0, 1));
    }

    [Fact]
    public void RtuMasterFramesWithCrcRejectsBadCrcAndIsSharedPerBus()
    {
        // Two replies carrying 42; the second differs from the first only in its last CRC byte.
        var port = new FakeSerialPort([0x01, 0x03, 0x02, 0x00, 0x2A, 0x39, 0x9B], [0x01, 0x03, 0x02, 0x00, 0x2A, 0x39, 0x9C]);
        using var manager = CreateManager(_ => port);
        var settings = new ModbusSerialSettings(false, SupportedBaudrates.Baud_9600);
        ISecureModbusMaster master = manager.GetModbusRtu(settings);

        Assert.Equal(new ushort[] { 42 }, master.ReadHoldingRegisters(1, 0, 1));
        // The request frame is unit 1, function 3, start 0, count 1, followed by the CRC.
        Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, port.Written[0]);
        Assert.Throws<IOException>(() => master.ReadHoldingRegisters(1, 0, 1));
        // The same settings give back the same master.
        Assert.Same(master, manager.GetModbusRtu(settings));
    }

    /// <summary>
    /// A serial line whose slave answers each request with the next of the given replies.
    /// </summary>
    private sealed class FakeSerialPort(params byte[][] replies) : ISerialPortAdapter
    {
        /// <summary>
        /// Each Write takes the next reply; a write beyond the given replies makes Dequeue throw.
        /// </summary>
        private readonly Queue<byte[]> _replies = new(replies);
        private MemoryStream _input = new();

        public List<byte[]> Written { get; } = [];

        public int InfiniteTimeout => -1;
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public bool IsOpen { get; private set; }

        public void Open() => IsOpen = true;

        public void DiscardInBuffer() => _input = new MemoryStream();

        public int Read(byte[] buffer, int offset, int count) => _input.Read(buffer, offset, count);

        public void Write(byte[] buffer, int offset, int count)
        {
            Written.Add(buffer[offset..(offset + count)]);
            _input = new MemoryStream(_replies.Dequeue());
        }

        public void Dispose()
        {
        }
    }
}
