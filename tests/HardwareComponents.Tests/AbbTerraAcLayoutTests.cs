/*
 * Runs a Terra AC charge point against a Station built from abbterraac.image over Modbus RTU. It
 * expects a 19200 8E1 line, a Charging status, and a 10 A setpoint stored as 10000 in register
 * 0x4101 of unit 1.
 */
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using UnitValues;

namespace HardwareComponents.Tests;

public class AbbTerraAcLayoutTests
{
    [Fact]
    public void TerraAcIsReadAndCommandedOverModbusRtu()
    {
        using var station = new Station("abbterraac.image", p => new ChargePointAbbTerraAc(p), tcp: false);
        Station.WaitFor(() => station.Events.ContainsKey("status"));

        Assert.Equal("19200 8E1", station.SerialLine);
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        Assert.Equal(10000, station.Register(1, 0x4101));
    }
}
