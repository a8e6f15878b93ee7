using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Interfaces;
using CoreErrors = ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors;
using MeterErrors = ErrorHandler.Errors.ExternalElectricMeter.FunctionUnspecificErrors;

namespace HardwareComponents.Tests;

/// <summary>A Modbus TCP device on 127.0.0.1 played by the test: FC 3, 4, 6 and 16 on a register map.</summary>
internal sealed class ModbusPeer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly ConcurrentDictionary<(byte Unit, ushort Address), ushort> Holding = new();
    public readonly ConcurrentDictionary<(byte Unit, ushort Address), ushort> Input = new();
    public int Connections;

    public ModbusPeer()
    {
        _listener.Start();
        Task.Run(async () =>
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

                Interlocked.Increment(ref Connections);
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public IPEndPoint EndPoint => (IPEndPoint)_listener.LocalEndpoint;

    public void Set(byte unit, ushort address, params ushort[] values)
    {
        for (var i = 0; i < values.Length; i++)
            Holding[(unit, (ushort)(address + i))] = values[i];
    }

    public void SetU32(byte unit, ushort address, uint value) => Set(unit, address, (ushort)(value >> 16), (ushort)value);

    public void SetF32(byte unit, ushort address, float value) => SetU32(unit, address, BitConverter.SingleToUInt32Bits(value));

    public uint U32(byte unit, ushort address) => (uint)Holding.GetValueOrDefault((unit, address)) << 16 | Holding.GetValueOrDefault((unit, (ushort)(address + 1)));

    private void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[7];
            try
            {
                while (true)
                {
                    stream.ReadExactly(header);
                    var pdu = new byte[(header[4] << 8 | header[5]) - 1];
                    stream.ReadExactly(pdu);
                    var reply = Handle(header[6], pdu);
                    header[4] = 0;
                    header[5] = (byte)(reply.Length + 1);
                    stream.Write([.. header, .. reply]);
                }
            }
            catch (Exception)
            {
                // the master closed the connection
            }
        }
    }

    internal byte[] Handle(byte unit, byte[] pdu)
    {
        int address = pdu[1] << 8 | pdu[2], count = pdu[3] << 8 | pdu[4];
        switch (pdu[0])
        {
            case 3:
            case 4:
                var registers = pdu[0] == 3 ? Holding : Input;
                return [pdu[0], (byte)(2 * count), .. Enumerable.Range(address, count).SelectMany(a =>
                {
                    var value = registers.GetValueOrDefault((unit, (ushort)a));
                    return new[] { (byte)(value >> 8), (byte)value };
                })];
            case 6:
                Holding[(unit, (ushort)address)] = (ushort)count;
                return pdu;
            case 16:
                for (var i = 0; i < count; i++)
                    Holding[(unit, (ushort)(address + i))] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                return pdu[..5];
            default:
                return [(byte)(pdu[0] | 0x80), 1];
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>Records which charge point and meter errors are active.</summary>
internal sealed class ErrorRecorder : IChargePointCoreErrorDelegate, IExternalElectricMeterErrorDelegate
{
    private readonly HashSet<object> _active = new();

    public bool IsActive(object error)
    {
        lock (_active) return _active.Contains(error);
    }

    public void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, ushort specificIdentifier)
    {
    }

    public void SetError(CoreErrors error) => Change(error, true);
    public void UnsetError(CoreErrors error) => Change(error, false);
    public void SetError(MeterErrors error) => Change(error, true);
    public void UnsetError(MeterErrors error) => Change(error, false);

    private void Change(object error, bool active)
    {
        lock (_active)
        {
            if (active) _active.Add(error);
            else _active.Remove(error);
        }
    }
}
