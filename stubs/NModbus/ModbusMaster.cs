// Stands in for the NModbus library (not served by the package registry): builds the Modbus
// request PDUs, checks the replies and retries; the framings are in ModbusFraming.cs.
using NModbus.IO;

namespace NModbus;

/// <summary>
/// Creates masters that own the stream they are given and dispose it with themselves.
/// </summary>
public class ModbusFactory
{
    public IModbusMaster CreateIpMaster(IStreamResource streamResource) => new IpMaster(streamResource);

    public IModbusMaster CreateRtuMaster(IStreamResource streamResource) => new RtuMaster(streamResource);

    public IModbusMaster CreateAsciiMaster(IStreamResource streamResource) => new AsciiMaster(streamResource);
}

internal abstract class ModbusMaster : IModbusMaster, IModbusTransport
{
    private const byte SlaveDeviceBusy = 6;
    private const int BusyRetryDelayMs = 100;

    protected readonly IStreamResource Stream;

    protected ModbusMaster(IStreamResource stream)
    {
        Stream = stream;
    }

    public IModbusTransport Transport => this;

    /// <summary>
    /// In this stub Retries starts at 0, so a timeout or IOException is thrown at once unless the
    /// caller sets it; NModbus starts its transport with 3 retries.
    /// </summary>
    public int Retries { get; set; }

    public bool SlaveBusyUsesRetryCount { get; set; }

    public void Dispose() => Stream.Dispose();

    /// <summary>
    /// Sends the request PDU to the slave and returns the reply PDU (function code first).
    /// </summary>
    protected abstract byte[] Exchange(byte slave, byte[] pdu);

    protected byte[] ReadExactly(int count)
    {
        byte[] buffer = new byte[count];
        for (int done = 0; done < count;)
        {
            int read = Stream.Read(buffer, done, count - done);
            if (read == 0)
                throw new IOException("The connection was closed by the remote side.");
            done += read;
        }

        return buffer;
    }

    private byte[] Execute(byte slave, byte[] pdu)
    {
        for (int attempt = 0;; attempt++)
        {
            try
            {
                Stream.DiscardInBuffer();
                byte[] reply = Exchange(slave, pdu);
                if (reply[0] == (pdu[0] | 0x80))
                {
                    if (reply[1] == SlaveDeviceBusy && SlaveBusyUsesRetryCount && attempt < Retries)
                    {
                        Thread.Sleep(BusyRetryDelayMs);
                        continue;
                    }

                    throw new SlaveException(reply[0], reply[1]);
                }

                if (reply[0] != pdu[0])
                    throw new IOException($"Unexpected function code {reply[0]} in reply to {pdu[0]}.");
                return reply;
            }
            catch (Exception e) when (e is TimeoutException or IOException && attempt < Retries)
            {
            }
        }
    }

    private static byte[] Request(byte function, ushort[] words, byte[]? data = null)
    {
        var pdu = new List<byte> { function };
        foreach (ushort word in words)
        {
            pdu.Add((byte)(word >> 8));
            pdu.Add((byte)word);
        }

        if (data != null)
        {
            pdu.Add((byte)data.Length);
            pdu.AddRange(data);
        }

        return pdu.ToArray();
    }

    private static byte[] Data(byte[] reply, int byteCount)
    {
        if (reply.Length < 2 || reply[1] != byteCount || reply.Length != byteCount + 2)
            throw new IOException($"Unexpected byte count in reply: expected {byteCount}, got {reply.Length - 2}.");
        return reply[2..];
    }

    private ushort[] ReadRegisters(byte function, byte slave, ushort start, ushort count, ushort[]? write = null,
        ushort writeStart = 0)
    {
        ushort[] words = write == null ? [start, count] : [start, count, writeStart, (ushort)write.Length];
        byte[] data = Data(Execute(slave, Request(function, words, write == null ? null : ToBytes(write))), count * 2);
        return Enumerable.Range(0, count).Select(i => (ushort)(data[2 * i] << 8 | data[2 * i + 1])).ToArray();
    }

    private bool[] ReadBits(byte function, byte slave, ushort start, ushort count)
    {
        byte[] data = Data(Execute(slave, Request(function, [start, count])), (count + 7) / 8);
        return Enumerable.Range(0, count).Select(i => (data[i / 8] >> (i % 8) & 1) == 1).ToArray();
    }

    private static byte[] ToBytes(ushort[] registers) =>
        registers.SelectMany(r => new[] { (byte)(r >> 8), (byte)r }).ToArray();

    public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        ReadBits(1, slaveAddress, startAddress, numberOfPoints);

    public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        ReadBits(2, slaveAddress, startAddress, numberOfPoints);

    public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);

    public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);

    public ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead,
        ushort startWriteAddress, ushort[] writeData) =>
        ReadRegisters(23, slaveAddress, startReadAddress, numberOfPointsToRead, writeData, startWriteAddress);

    /// <summary>
    /// This stub checks only the function code of a reply to a write; NModbus also checks that a
    /// single-coil or single-register reply echoes the address and value that were sent.
    /// </summary>
    public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
        Execute(slaveAddress, Request(5, [coilAddress, value ? (ushort)0xFF00 : (ushort)0]));

    public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
        Execute(slaveAddress, Request(6, [registerAddress, value]));

    public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) =>
        Execute(slaveAddress, Request(16, [startAddress, (ushort)data.Length], ToBytes(data)));

    public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
    {
        byte[] bits = new byte[(data.Length + 7) / 8];
        for (int i = 0; i < data.Length; i++)
            if (data[i])
                bits[i / 8] |= (byte)(1 << (i % 8));
        Execute(slaveAddress, Request(15, [startAddress, (ushort)data.Length], bits));
    }
}
