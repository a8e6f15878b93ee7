using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HardwareInverter.Tests;

/// <summary>
/// The device side of the tests: a Modbus TCP server on 127.0.0.1 answering FC 3 from a register
/// map. A read whose first register is not in the map gets exception 2 (illegal data address).
/// </summary>
public sealed class ModbusPeer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentDictionary<(byte Unit, ushort Address), ushort> _registers = new();

    public ModbusPeer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Set(byte unit, int address, params ushort[] values)
    {
        for (var i = 0; i < values.Length; i++)
            _registers[(unit, (ushort)(address + i))] = values[i];
    }

    public void SetFloat(byte unit, int address, float value)
    {
        var bits = BitConverter.SingleToUInt32Bits(value);
        Set(unit, address, (ushort)(bits >> 16), (ushort)bits);
    }

    /// <summary>
    /// "SunS" at 40000, model 1 (firmware "1.2.3", serial "SN4711"), the given models filled with 0,
    /// then the end marker. Returns the address of each given model.
    /// </summary>
    public int[] SunSpec(byte unit, params (ushort Id, ushort Length)[] models)
    {
        Set(unit, 40000, 0x5375, 0x6E53);
        var address = 40002;
        var addresses = new List<int>();
        foreach (var (id, length) in models.Prepend(((ushort)1, (ushort)65)))
        {
            Set(unit, address, id, length);
            Set(unit, address + 2, new ushort[length]);
            addresses.Add(address);
            address += length + 2;
        }

        Set(unit, address, 0xFFFF, 0);
        SetString(unit, 40002 + 42, "1.2.3");
        SetString(unit, 40002 + 50, "SN4711");
        return addresses.Skip(1).ToArray();
    }

    private void SetString(byte unit, int address, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text + "\0");
        for (var i = 0; i < bytes.Length; i += 2)
            Set(unit, address + i / 2, (ushort)(bytes[i] << 8 | (i + 1 < bytes.Length ? bytes[i + 1] : 0)));
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var request = new byte[12];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(request);
                    var address = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(8));
                    var count = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(10));
                    var known = request[7] == 3 && _registers.ContainsKey((request[6], address));
                    var pdu = known ? new byte[2 + 2 * count] : [(byte)(request[7] | 0x80), 2];
                    if (known)
                    {
                        pdu[0] = 3;
                        pdu[1] = (byte)(2 * count);
                        for (var i = 0; i < count; i++)
                            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(2 + 2 * i),
                                _registers.GetValueOrDefault((request[6], (ushort)(address + i))));
                    }

                    var reply = new byte[7 + pdu.Length];
                    request.AsSpan(0, 7).CopyTo(reply);
                    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4), (ushort)(pdu.Length + 1));
                    pdu.CopyTo(reply, 7);
                    await stream.WriteAsync(reply);
                }
            }
            catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException)
            {
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
