using System.Text;
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using ModbusCommunicationManager.Interfaces;
using ModbusDevice;
using UnitValues;

namespace HardwareComponents.Tests;

public class AblLayoutTests
{
    [Fact]
    public void EmH1IsReadAndCommandedOverModbusAscii()
    {
        // State C2 (0x2EC2): charging; the setpoint is written as duty cycle ×10 = I / 0.06 A.
        using var station = new Station("abl.image", p => new ChargePointABL(p), tcp: false, line: peer => new AsciiLine(peer));
        Station.WaitFor(() => station.Events.ContainsKey("status"));
        Assert.Equal("38400 8E1", station.SerialLine);
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        Assert.Equal(166, station.Register(1, 0x0014));
    }
}

/// <summary>A serial line whose far end is the peer answering Modbus ASCII frames (':', hex pairs, LRC, CRLF).</summary>
internal sealed class AsciiLine(ModbusServer peer) : ISerialPortAdapter
{
    private MemoryStream _reply = new();

    public int InfiniteTimeout => -1;
    public int ReadTimeout { get; set; }
    public int WriteTimeout { get; set; }
    public bool IsOpen { get; private set; }

    public void Open() => IsOpen = true;

    public void DiscardInBuffer() => _reply = new MemoryStream();

    public int Read(byte[] buffer, int offset, int count) => _reply.Read(buffer, offset, count);

    public void Write(byte[] buffer, int offset, int count)
    {
        var frame = buffer[offset..(offset + count)];
        Assert.StartsWith(":", Encoding.ASCII.GetString(frame));
        _reply = new MemoryStream(peer.AnswerAscii(frame));
    }

    public void Dispose()
    {
    }
}
