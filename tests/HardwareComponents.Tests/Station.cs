/*
 * Wires a station layout into a real ChargePoint that talks to a ModbusServer answering from a
 * register image. The server answers either on a loopback TCP listener or, without tcp, through
 * PeerLine on a serial line. PeerLine holds only the reply to the latest frame, and Read drains
 * that reply.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.IO.Adapter;
using ModbusDevice;
using UnitValues;
using Manager = ModbusCommunicationManager.ModbusCommunicationManager;

namespace HardwareComponents.Tests;

/// <summary>
/// A station layout run through the real ChargePoint against the device stand-in serving a register
/// image: over Modbus TCP on 127.0.0.1, or, without tcp, over an in-memory RTU (or ASCII) line.
/// </summary>
internal sealed class Station : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Manager _manager;

    public Station(string image, Func<ChargePointParameters, ModbusChargePointDevice> device, bool tcp = true, byte clientId = 1,
                   bool ascii = false)
    {
        Image = ChargePointTests.Image(image);
        var peer = new ModbusServer(Image, TextWriter.Null);
        // The serial creator stores the requested settings in SerialLine and answers each frame as
        // RTU or as ASCII, depending on ascii.
        _manager = new Manager(settings => { SerialLine = settings.ToString(); return new PeerLine(ascii ? peer.AnswerAscii : peer.AnswerRtu); },
                               (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));
        if (tcp)
        {
            _listener.Start();
            _ = peer.ServeTcpAsync(_listener);
        }

        // With tcp off, no listener is started and the endpoint is null.
        ChargePoint = new ChargePoint(device(new ChargePointParameters
        {
            Slot = SlotNumber.FromSlotId(1),
            ClientId = clientId,
            CurrentLimits = new CurrentLimits(new Ampere(6), new Ampere(16)),
            ErrorCallbacks = new ErrorRecorder(),
            EndPoint = tcp ? (IPEndPoint)_listener.LocalEndpoint : null
        }), null, PhaseRotation.HouseL1AndChargerL1, null, null);
        // Handlers are attached before StartConnecting, so the first status is not missed.
        ChargePoint.StatusChanged += (_, a) => Events["status"] = a.Value;
        ChargePoint.CarConnectionChanged += (_, a) => Events["car"] = a.Value;
        ChargePoint.InitModbusConnection(_manager);
        ChargePoint.StartConnecting();
    }

    public RegisterImage Image { get; }

    public ChargePoint ChargePoint { get; }

    public ConcurrentDictionary<string, object> Events { get; } = new();

    /// <summary>The serial line settings the station asked for, e.g. "19200 8E1".</summary>
    public string SerialLine { get; private set; }

    public ushort Register(byte unit, ushort address, char type = 'H') => Image.Read(unit, type, address, 1)[0];

    /// <summary>
    /// Polls every 20 ms for up to 8 s and fails the calling test through Assert.True once the
    /// deadline has passed; the condition is checked first, so a condition met just before the
    /// deadline still passes.
    /// </summary>
    public static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(8);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "condition not reached in time");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        // The charge point is disposed before the manager it uses.
        ChargePoint.Dispose();
        _manager.Dispose();
        _listener.Stop();
    }
}

/// <summary>A serial line whose far end is the peer answering each frame (RTU or ASCII); a frame it refuses gets no reply.</summary>
internal sealed class PeerLine(Func<byte[], byte[]> answer) : ISerialPortAdapter
{
    private MemoryStream _reply = new();

    public int InfiniteTimeout => -1;
    public int ReadTimeout { get; set; }
    public int WriteTimeout { get; set; }
    public bool IsOpen { get; private set; }

    public void Open() => IsOpen = true;

    public void DiscardInBuffer() => _reply = new MemoryStream();

    public int Read(byte[] buffer, int offset, int count) => _reply.Read(buffer, offset, count);

    /// <summary>
    /// Each write replaces the pending reply; a null answer leaves an empty stream, so Read then
    /// returns 0 bytes.
    /// </summary>
    public void Write(byte[] buffer, int offset, int count) => _reply = new MemoryStream(answer(buffer[offset..(offset + count)]) ?? []);

    public void Dispose()
    {
    }
}
