using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using UnitValues;

namespace HardwareComponents.Tests;

public class EbeeLayoutTests
{
    [Fact]
    public void OmcciStatusIsReadAndCurrentLimitWritten()
    {
        // 104 OCPP status 6 = Charging, 122 vehicle state C, no error bits; HEMS current limit at 1000 in A.
        using var station = new Station("ebee.image", p => new ChargePointEbee(p));
        Station.WaitFor(() => station.Events.ContainsKey("status"));
        Assert.Equal(ChargePointStatus.Charging, station.Events["status"]);
        station.ChargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        Assert.Equal(10, station.Register(255, 1000));
    }
}
