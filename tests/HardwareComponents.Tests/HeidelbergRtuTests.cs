/*
 * Runs the Heidelberg Energy Control layout through ChargePoint over a serial line with no
 * hardware. The manager's serial creator records the requested line settings and returns a
 * PeerLine that hands each written frame to ModbusServer.AnswerRtu on the image. The test waits
 * for a full poll and raises the energy counter, then checks the decoded values and the registers
 * the charge point wrote.
 */
using System.Collections.Concurrent;
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using ModbusCommunicationManager.Interfaces;
using ModbusDevice;
using UnitValues;
using Manager = ModbusCommunicationManager.ModbusCommunicationManager;

namespace HardwareComponents.Tests;

public class HeidelbergRtuTests
{
    [Fact]
    public void EnergyControlIsReadAndCommandedOverModbusRtu()
    {
        // C2: charging; currents L1..L3 160, 159, 161 [0.1 A]; PCB temperature 325 [0.1 °C];
        // energy since installation 1234567 [VAh], high word first
        var image = ChargePointTests.Image("heidelberg.image");
        var peer = new ModbusServer(image, TextWriter.Null);
        string line = null;
        // The TCP creator throws, so all traffic goes over the serial line; line keeps the
        // settings string that is asserted below.
        using var manager = new Manager(settings => { line = settings.ToString(); return new PeerLine(peer.AnswerRtu); },
                                        (_, _) => throw new NotSupportedException());
        var events = new ConcurrentDictionary<string, object>();
        // The image's 32.5 °C is above both the 29 °C and 30 °C limits, so the warning is expected
        // to be OverTemp.
        using var chargePoint = new ChargePoint(new ChargePointHeidelbergEnergyControl(new ChargePointParameters
        {
            Slot = SlotNumber.FromSlotId(1),
            ClientId = 1,
            CurrentLimits = new CurrentLimits(new Ampere(6), new Ampere(16)),
            ErrorCallbacks = new ErrorRecorder(),
            TempLimits = new TemperatureWarningLimits(new DegCelsius(29), new DegCelsius(30))
        }), null, PhaseRotation.HouseL1AndChargerL1, null, null);
        chargePoint.StatusChanged += (_, a) => events["status"] = a.Value;
        chargePoint.CarConnectionChanged += (_, a) => events["car"] = a.Value;
        chargePoint.ChargingCurrentL3Changed += (_, a) => events["l3"] = a.Value.AsAmpere;
        chargePoint.TemperatureWarningChanged += (_, a) => events["warning"] = a.Value;
        chargePoint.EnergyConsumptionTotalChanged += (_, a) => events["energy"] = a.Value.AsWattHour;

        chargePoint.InitModbusConnection(manager);
        chargePoint.StartConnecting();
        Station.WaitFor(() => events.ContainsKey("l3"));
        // 1234567 to 1234867 is 300 VAh, which is reported as a total of 300 Wh since the first
        // reading.
        image.Set("1 I 17 u32:1234867");                      // the station counts 300 VAh more
        Station.WaitFor(() => events.TryGetValue("energy", out var e) && (double)e > 0);

        Assert.Equal("19200 8E1", line);
        Assert.Equal(ChargePointStatus.Charging, events["status"]);
        Assert.Equal(CarConnection.CarConnected, events["car"]);
        Assert.Equal(16.1, (double)events["l3"], 3);
        Assert.Equal(TemperatureWarning.OverTemp, events["warning"]);
        Assert.Equal(300, (double)events["energy"], 3);
        Assert.Equal(4, image.Read(1, 'H', 258, 1)[0]);       // standby off, so that it stays reachable
        chargePoint.SetChargingCurrentSetpoint(new Ampere(10.5)).Wait();
        // 10.5 A is written as 105, in units of 0.1 A.
        Assert.Equal(105, image.Read(1, 'H', 261, 1)[0]);
        chargePoint.SwitchOperationState(OperatingState.Stop).Wait();
        // Stop writes 0 into the same current register.
        Assert.Equal(0, image.Read(1, 'H', 261, 1)[0]);
    }
}
