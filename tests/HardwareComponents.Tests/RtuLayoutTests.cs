/*
 * Runs two serial station layouts through Station over an in-memory RTU line, checking the
 * requested line settings, the decoded status and the setpoint registers written.
 */
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using UnitValues;

namespace HardwareComponents.Tests;

public class RtuLayoutTests
{
    [Fact]
    public void MennekesCompactFamilyIsReadAndCommandedOverModbusRtu()
    {
        // EVSE state 5: charging; unit id 50 (factory satellite address)
        using var station = new Station("amtron-compact.image", p => new ChargePointMennekesAmtron4You300(p), tcp: false, clientId: 50);
        Station.WaitFor(() => station.Events.ContainsKey("status"));
        // Station recorded the settings string the charge point asked the manager for; unit 50 was
        // passed as clientId.
        Assert.Equal("57600 8N2", station.SerialLine);
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        Assert.Equal(0x55AA, station.Register(50, 0x0D00));   // heartbeat (at connect and on each poll)
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        // The setpoint is a single float, with the high word at 0x0302 and the low word at 0x0303.
        Assert.Equal(10f, BitConverter.UInt32BitsToSingle((uint)station.Register(50, 0x0302) << 16 | station.Register(50, 0x0303)));
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(0)).Wait();
        Assert.Equal(0, station.Register(50, 0x0D05));         // pause: charging release taken away
    }

    [Fact]
    public void SchrackCionIsReadAndCommandedOverModbusRtu()
    {
        // CP state 'C': charging
        using var station = new Station("cion.image", p => new ChargePointSchrackIChargeCion(p), tcp: false);
        Station.WaitFor(() => station.Events.ContainsKey("status"));
        Assert.Equal("57600 8N1", station.SerialLine);
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        // The Cion layout writes whole amperes: 10 A as 10.
        Assert.Equal(10, station.Register(1, 101));
    }
}
