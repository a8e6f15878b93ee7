/*
 * Runs an ABL eMH1 charge point against a Station built from abl.image over Modbus ASCII, checking
 * the 38400 8E1 line, the Charging status and the setpoint register.
 */
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using UnitValues;

namespace HardwareComponents.Tests;

public class AblLayoutTests
{
    [Fact]
    public void EmH1IsReadAndCommandedOverModbusAscii()
    {
        // State C2 (0x2EC2): charging; the setpoint is written as duty cycle ×10 = I / 0.06 A.
        using var station = new Station("abl.image", p => new ChargePointABL(p), tcp: false, ascii: true);
        Station.WaitFor(() => station.Events.ContainsKey("status"));
        Assert.Equal("38400 8E1", station.SerialLine);
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        // 10 A / 0.06 A = 166.7, and the expected value is 166, so the fraction is cut off rather
        // than rounded.
        Assert.Equal(166, station.Register(1, 0x0014));
    }
}
