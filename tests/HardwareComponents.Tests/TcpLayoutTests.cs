/*
 * Runs three TCP station layouts through Station on loopback, checking the decoded status and the
 * register each layout writes for a 10 A setpoint.
 */
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using UnitValues;

namespace HardwareComponents.Tests;

public class TcpLayoutTests
{
    [Fact]
    public void MennekesHcc3ReadsStatusAndWritesCurrent()
    {
        using var station = new Station("mennekes-hcc3.image", p => new ChargePointMennekes_XtraPremium(p));
        Station.WaitFor(() => station.Events.ContainsKey("status"));
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        // This layout writes whole amperes under unit 255 at 0x0400.
        Assert.Equal(10, station.Register(255, 0x0400));
    }

    [Fact]
    public void SchneiderEvLinkReadsStatusKeepsLifeBitAndWritesCurrent()
    {
        using var station = new Station("schneider-evlink.image", p => new ChargePointSchneiderEvLink(p));
        Station.WaitFor(() => station.Events.ContainsKey("status"));
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        // After connecting, the charge point has put 1 into register 932 of unit 1.
        Assert.Equal(1, station.Register(1, 932));
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        Assert.Equal(10, station.Register(1, 301));
    }

    [Fact]
    public void GoeReadsStatusAndWritesCurrent()
    {
        using var station = new Station("go-e.image", p => new ChargePointGozalveLorrGeminiFlex(p));
        Station.WaitFor(() => station.Events.ContainsKey("status"));
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        // This layout writes 10 A as 10 into register 299.
        Assert.Equal(10, station.Register(1, 299));
    }
}
