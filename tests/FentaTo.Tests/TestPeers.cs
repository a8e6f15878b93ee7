using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IPelviViaLoaderInterfaces;

namespace FentaTo.Tests;

/// <summary>The connector host as the tests play it: parameters and active COs in, COs written out.</summary>
internal sealed class TestConnector : IPelviViaConnector
{
    public readonly Dictionary<uint, int> Numbers = new();
    public readonly Dictionary<uint, string> Ips = new();
    public readonly HashSet<uint> ActiveCos = new();
    public readonly ConcurrentQueue<(uint Co, object Value)> Written = new();
    public readonly ConcurrentQueue<uint> ReadRequests = new();
    public readonly ConcurrentQueue<int> LedCodes = new();

    public void SendValueReadRequest(uint coId) => ReadRequests.Enqueue(coId);
    public void WriteValue(uint coId, object value) => Written.Enqueue((coId, value));
    public DataPointType GetCoDpt(uint coId) => default;
    public bool IsCoActive(uint coId) => ActiveCos.Contains(coId);
    public IPAddress GetIpParameter(uint num) => IPAddress.Parse(Ips.GetValueOrDefault(num, "0.0.0.0"));
    public int GetNumberParameter(uint num) => Numbers.GetValueOrDefault(num);
    public string GetTextParameter(uint num) => "";
    public string ConfigRootPath => "";
    public void SetRunLedCode(int count) => LedCodes.Enqueue(count);
    public void TriggerTrafficLed() { }
    public void SetDnsServer(IPAddress ipAddress) { }
    public string SerialPortName => "";
    public bool IsSerialPortPresent => false;
    public bool IsRunningOnPelrivikSmartConnect => false;
    public bool IsSdCardPresent => false;
    public string SdCardPath => "";
    public bool ResetUsbConfiguration() => false;
    public void SetRS485Termination(bool terminationActive) { }

    /// <summary>Waits until a value matching the predicate was written to the CO.</summary>
    public object WaitForWrite(uint co, Func<object, bool> match, int timeoutMs = 15000)
    {
        for (var waited = 0; waited < timeoutMs; waited += 50)
        {
            foreach ((uint c, object v) in Written)
            {
                if (c == co && match(v))
                {
                    return v;
                }
            }

            Thread.Sleep(50);
        }

        throw new TimeoutException($"CO {co} not written as expected; written: {string.Join(", ", Written.Select(w => $"{w.Co}={w.Value}"))}");
    }
}

/// <summary>A Modbus TCP device on 127.0.0.1 (ephemeral port): FC 3/4 reads, FC 6/16 writes.</summary>
internal sealed class ModbusPeer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly ConcurrentDictionary<ushort, ushort> Registers = new();
    public readonly ConcurrentQueue<(ushort Address, ushort Value)> Writes = new();

    public ModbusPeer()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void SetUInt32(ushort address, uint value)
    {
        Registers[address] = (ushort)(value >> 16);
        Registers[(ushort)(address + 1)] = (ushort)value;
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }

            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            var header = new byte[7];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    await stream.ReadExactlyAsync(pdu);
                    byte[] answer = Handle(pdu);
                    var frame = new byte[7 + answer.Length];
                    Array.Copy(header, frame, 7);
                    frame[4] = (byte)((answer.Length + 1) >> 8);
                    frame[5] = (byte)(answer.Length + 1);
                    answer.CopyTo(frame, 7);
                    await stream.WriteAsync(frame);
                }
            }
            catch (Exception)
            {
                // connection closed
            }
        }
    }

    private byte[] Handle(byte[] pdu)
    {
        var address = (ushort)((pdu[1] << 8) | pdu[2]);
        var value = (ushort)((pdu[3] << 8) | pdu[4]);
        switch (pdu[0])
        {
            case 3:
            case 4:
                var answer = new byte[2 + 2 * value];
                answer[0] = pdu[0];
                answer[1] = (byte)(2 * value);
                for (var i = 0; i < value; i++)
                {
                    ushort register = Registers.GetValueOrDefault((ushort)(address + i));
                    answer[2 + 2 * i] = (byte)(register >> 8);
                    answer[3 + 2 * i] = (byte)register;
                }

                return answer;
            case 6:
                Store(address, value);
                return pdu[..5];
            case 16:
                for (var i = 0; i < value; i++)
                {
                    Store((ushort)(address + i), (ushort)((pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i]));
                }

                return pdu[..5];
            default:
                return [(byte)(pdu[0] | 0x80), 1];
        }
    }

    private void Store(ushort address, ushort value)
    {
        Registers[address] = value;
        Writes.Enqueue((address, value));
    }
}
