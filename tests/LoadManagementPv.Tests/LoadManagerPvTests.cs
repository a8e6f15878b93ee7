/*
 * Runs the load manager end to end against simulated stations. Rig builds one KebaStation per slot
 * and wraps each charge point in an ElectricalConsumerChargepoint with the same slot. It hands
 * these consumers to the factory-built manager. Tests then feed grid-meter readings through Meter,
 * advance cycles with Step, and read the results back from the station registers as setpoints,
 * phases and emergency states. Every error change is collected in Errors for LastError to inspect,
 * and each test disposes its own Rig.
 */
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.DataTypes;
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using UnitValues;
using ErrorHandlerChargePoint = ErrorHandler.ErrorHandlerChargePoint;

namespace LoadManagementPv.Tests;

/// <summary>
/// Each test drives the load manager as LoadManagerFactory builds it, over charge points of the
/// HardwareComponents part, with one supervisor pass and one calculation step per 5 s cycle as the app
/// schedules them. Fuse 32 A less 2 A reserve leaves 30 A per phase; each charge point may take 6-16 A.
/// </summary>
public class LoadManagerPvTests
{
    /// <summary>
    /// Bundles the manager, its stations and the error log of one test. Start is the only way to
    /// build it, since its properties have private init.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public ILoadManagerPv Lm { get; private init; }
        public KebaStation[] Stations { get; private init; }
        /// <summary>
        /// Receives every error-state change in order through OnErrorStateChanged. Earlier entries
        /// of a type stay in the list, so only the last one tells its present state.
        /// </summary>
        public List<LoadManagementError> Errors { get; } = new();

        public static async Task<Rig> Start(int chargePoints, ChargingMode mode = ChargingMode.Power, bool phaseSwitching = false)
        {
            var stations = Enumerable.Range(1, chargePoints).Select(slot => new KebaStation((uint)slot, phaseSwitching)).ToArray();
            // Consumer i gets slot i + 1, the same slot as station i, so SetConsumerPrioState and
            // SetConsumerBoostState address the station of the same index. Both also get the same
            // phaseSwitching flag.
            var consumers = stations.Select((station, i) => (IElectricalConsumer)new ElectricalConsumerChargepoint(
                SlotNumber.FromSlotId((uint)i + 1), 0, SelectablePhases.ThreePhase, phaseSwitching, station.ChargePoint,
                new ErrorHandlerChargePoint((uint)i + 1))).ToList();
            var rig = new Rig
            {
                Stations = stations,
                Lm = new LoadManagerFactory().Create(new LmConfig
                {
                    Mode = LoadManagementMode.Dynamic,
                    ProtectionPathFuse = new Ampere(32),
                    LoadReserve = new Ampere(2),
                    AllowedChargingModes = new List<ChargingMode> { ChargingMode.Power, ChargingMode.Eco },
                    SmartMeterConfiguration = new SmartMeterConfig { Timeout = TimeSpan.FromSeconds(15) },
                    NumberOfPhases = NumberOfPhases.P3,
                    EcoLayerInterruptionDelay = TimeSpan.FromSeconds(30),
                    BatteryMode = BatteryMode.NoBatteryAvailable,
                }, consumers),
            };
            rig.Lm.OnErrorStateChanged = rig.Errors.Add;
            rig.Lm.SetActiveChargingMode(mode);
            rig.Lm.Start();
            // Every station must report Connected before the first cycle. Connect waits up to 10 s
            // per station and throws TimeoutException otherwise.
            await Task.WhenAll(stations.Select(station => station.Connect()));
            // A first cycle before any car arrives puts every charge point at its minimum.
            await rig.Step();
            return rig;
        }

        /// <summary>Grid meter: the same current on every phase, drawn (positive) or fed in (negative).</summary>
        public void Meter(double ampere)
        {
            // Currents are magnitudes, so feed-in is set as its absolute value and only the power
            // keeps the sign. Example: -4 A sets 4 A on each phase and a power of -920 W, by the
            // 230 V ratio the UnitValues tests assert.
            foreach (var set in new Action<CurrentValue>[] { Lm.SetSmartMeterCurrentL1, Lm.SetSmartMeterCurrentL2, Lm.SetSmartMeterCurrentL3 })
                set(new Ampere(Math.Abs(ampere)));
            foreach (var set in new Action<PowerValue>[] { Lm.SetSmartMeterPowerL1, Lm.SetSmartMeterPowerL2, Lm.SetSmartMeterPowerL3 })
                set(new PowerValue(new Ampere(ampere)));
        }

        public async Task Step(int times = 1)
        {
            for (var i = 0; i < times; i++)
            {
                // Each cycle runs one supervisor pass, then one calculation step, then lets every
                // station confirm the phase setting it was last given. A switch commanded in this
                // cycle is therefore reported as done to later cycles.
                await Lm.RunEmergencyInterruptionSupervisor();
                await Lm.TriggerNextCalculationStepAsync();
                foreach (var station in Stations)
                    station.CompletePhaseSwitch();
            }
        }

        /// <summary>
        /// Setting the meter before every cycle keeps the readings fresh; the silent-meter test
        /// uses plain Step instead to let them go stale.
        /// </summary>
        public async Task StepWithMeter(double ampere, int times = 1)
        {
            for (var i = 0; i < times; i++)
            {
                Meter(ampere);
                await Step();
            }
        }

        /// <summary>
        /// Errors.Last throws InvalidOperationException when the type was never reported, so a test
        /// asking about an error that never changed fails here.
        /// </summary>
        public ErrorState LastError(ErrorType type) => Errors.Last(e => e.SpecifiedErrorType == type).SpecifiedErrorState;

        public void Dispose()
        {
            // The manager is disposed before the stations it drives.
            Lm.Dispose();
            foreach (var station in Stations)
                station.Dispose();
        }
    }

    [Fact]
    public async Task SetpointsRiseStepByStepUnderTheFuseLessReserveAndFallAboveIt()
    {
        using var rig = await Rig.Start(1);
        var station = rig.Stations[0];
        // The first cycle in Start already set the 6 A minimum, before any car is plugged.
        Assert.Equal(6, station.Setpoint);

        await station.Plug();
        var setpoints = new List<double>();
        for (var i = 0; i < 4; i++)
        {
            // 20 A on the meter leaves 10 A below the 30 A limit, and the setpoint climbs by 1 A
            // per cycle: 7, 8, 9, 10.
            await rig.StepWithMeter(20);
            setpoints.Add(station.Setpoint);
        }
        Assert.Equal(new[] { 7.0, 8, 9, 10 }, setpoints);

        await station.Draw(10);
        // 33 A is 3 A over the limit; the asserted 7 A is the 10 A drawn less those 3 A.
        await rig.StepWithMeter(33);
        Assert.Equal(7, station.Setpoint);
    }

    [Fact]
    public async Task MissingOrSilentMeterRaisesItsErrorAndTheTimeoutInterruptsEveryChargePoint()
    {
        using var rig = await Rig.Start(2);
        await Task.WhenAll(rig.Stations.Select(station => station.Plug()));

        // Only L1 is set, so the meter values count as missing.
        rig.Lm.SetSmartMeterCurrentL1(new Ampere(5));
        await rig.Step();
        Assert.Equal(ErrorState.Active, rig.LastError(ErrorType.SmartMeterValuesMissing));

        // A full set of readings clears the error, and both charge points get a setpoint again.
        await rig.StepWithMeter(5);
        Assert.Equal(ErrorState.Inactive, rig.LastError(ErrorType.SmartMeterValuesMissing));
        Assert.All(rig.Stations, station => Assert.True(station.Setpoint > 0));

        rig.Meter(5);
        rig.Lm.SetSmartMeterCurrentL1(new Ampere(double.NaN));      // a NaN current is missing, not 0 A
        await rig.Step();
        Assert.Equal(ErrorState.Active, rig.LastError(ErrorType.SmartMeterValuesMissing));

        // Four more cycles pass without fresh readings. By then the 15 s meter timeout is expected
        // to be active and every charge point interrupted with setpoint 0.
        await rig.Step(4);
        Assert.Equal(ErrorState.Active, rig.LastError(ErrorType.SmartMeterTimeout));
        Assert.All(rig.Stations, station => Assert.Equal((InterruptionState.Interrupted, 0.0), (station.Emergency, station.Setpoint)));
    }

    [Fact]
    public async Task OvercurrentHeldForItsTimeInterruptsEveryChargePointAndReleasesAfter()
    {
        using var rig = await Rig.Start(2);
        await Task.WhenAll(rig.Stations.Select(station => station.Plug()));
        // Both cars start from a normal 10 A load.
        await rig.StepWithMeter(10);

        var emergency = new List<InterruptionState>();
        for (var i = 0; i < 3; i++)
        {
            // 45 A is above the 32 A fuse. The first two cycles only hold it, and the third
            // interrupts.
            await rig.StepWithMeter(45);
            emergency.Add(rig.Stations[1].Emergency);
        }
        Assert.Equal(new[] { InterruptionState.NotInterrupted, InterruptionState.NotInterrupted, InterruptionState.Interrupted }, emergency);
        Assert.All(rig.Stations, station => Assert.Equal((InterruptionState.Interrupted, 0.0), (station.Emergency, station.Setpoint)));
        Assert.Equal(ErrorState.Active, rig.LastError(ErrorType.OverCurrent));

        // After the overcurrent ends, the interruption stays for two more cycles and is lifted on
        // the third.
        await rig.StepWithMeter(10, 2);
        Assert.All(rig.Stations, station => Assert.Equal(InterruptionState.Interrupted, station.Emergency));
        await rig.StepWithMeter(10);
        Assert.All(rig.Stations, station => Assert.Equal(InterruptionState.NotInterrupted, station.Emergency));
    }

    [Fact]
    public async Task InEcoModeAChargePointSwitchesToOnePhaseAndFollowsThePvSurplus()
    {
        using var rig = await Rig.Start(1, ChargingMode.Eco, phaseSwitching: true);
        var station = rig.Stations[0];
        await station.Plug();

        var setpoints = new List<double>();
        for (var i = 0; i < 4; i++)
        {
            // -4 A is feed-in on every phase. In Eco mode the station drops to one phase and its
            // setpoint climbs by 1 A per cycle.
            await rig.StepWithMeter(-4);
            setpoints.Add(station.Setpoint);
        }
        Assert.Equal(SelectablePhases.SinglePhase, station.Phases);
        Assert.Equal(new[] { 7.0, 8, 9, 10 }, setpoints);

        await station.Draw(10);
        // Importing 3 A again takes the setpoint back to the 6 A minimum.
        await rig.StepWithMeter(3);
        Assert.Equal(6, station.Setpoint);
    }

    [Fact]
    public async Task AThreePhaseChargePointKeepsItsPhasesInEcoModeWhileThePvSurplusCarriesIt()
    {
        using var rig = await Rig.Start(1, phaseSwitching: true);
        var station = rig.Stations[0];
        await station.Plug();
        // With 20 A fed in, Power mode keeps three phases, and switching to Eco at the same
        // surplus must not change them.
        await rig.StepWithMeter(-20, 2);
        Assert.Equal(SelectablePhases.ThreePhase, station.Phases);

        rig.Lm.SetActiveChargingMode(ChargingMode.Eco);
        await rig.StepWithMeter(-20, 2);
        Assert.Equal(SelectablePhases.ThreePhase, station.Phases);
    }

    [Fact]
    public async Task BoostAndPriorityGoFirst()
    {
        using (var rig = await Rig.Start(3))
        {
            await Task.WhenAll(rig.Stations.Select(station => station.Plug()));
            rig.Lm.SetConsumerPrioState(SlotNumber.FromSlotId(2), true);
            rig.Lm.SetConsumerBoostState(SlotNumber.FromSlotId(3), true);
            // 29 A on the meter is 1 A below the limit. Boosted slot 3 is expected to reach 9 A
            // while slots 1 and 2, prioritised slot 2 included, are held at 0.
            await rig.StepWithMeter(29, 3);
            Assert.Equal(new[] { 0.0, 0, 9 }, rig.Stations.Select(station => station.Setpoint));
        }

        using (var rig = await Rig.Start(2))
        {
            await Task.WhenAll(rig.Stations.Select(station => station.Plug()));
            rig.Lm.SetConsumerPrioState(SlotNumber.FromSlotId(2), true);
            await rig.StepWithMeter(29, 3);
            // Without boost, prioritised slot 2 gets 9 A and slot 1 stays at the 6 A minimum.
            Assert.Equal(new[] { 6.0, 9 }, rig.Stations.Select(station => station.Setpoint));
        }
    }

    [Fact]
    public async Task PeakConsumptionSignalStopsNewSessions()
    {
        using var rig = await Rig.Start(2);
        await rig.Stations[0].Plug();
        await rig.StepWithMeter(10, 2);

        // After the peak signal, the car plugged into the second station is not made ready for two
        // cycles while the first keeps charging at 6 A. Five more cycles let it in.
        rig.Lm.PeakConsumerTriggered();
        await rig.Stations[1].Plug();
        await rig.StepWithMeter(10, 2);
        Assert.True(rig.Lm.ElectricalConsumers[0].IsReady);
        Assert.False(rig.Lm.ElectricalConsumers[1].IsReady);
        Assert.Equal(6, rig.Stations[0].Setpoint);

        await rig.StepWithMeter(10, 5);
        Assert.True(rig.Lm.ElectricalConsumers[1].IsReady);
    }

    [Fact]
    public async Task ACarCountsAsNewlyConnectedOnlyOnTheFirstPullThatSeesIt()
    {
        // The consumer is built directly, without a load manager, so Pull is called by hand.
        using var station = new KebaStation(1, false);
        using var consumer = new ElectricalConsumerChargepoint(SlotNumber.FromSlotId(1), 0, SelectablePhases.ThreePhase, false,
            station.ChargePoint, new ErrorHandlerChargePoint(1));
        await station.Connect();
        await station.Plug();

        // NewCarConnected is true only on the pull that first sees the plugged car.
        consumer.Pull();
        Assert.True(consumer.NewCarConnected);
        consumer.Pull();
        Assert.False(consumer.NewCarConnected);
    }

    [Fact]
    public async Task DisposedSinglePhaseConsumerOnARotatedPhaseNoLongerFollowsItsChargePoint()
    {
        // With HouseL2AndChargerL1, the charger's phase maps to house phase L2 of the single-phase
        // consumer, so the 8 A drawn shows on L2.
        using var station = new KebaStation(1, false, PhaseRotation.HouseL2AndChargerL1);
        var consumer = new ElectricalConsumerChargepoint(SlotNumber.FromSlotId(1), 0, SelectablePhases.SinglePhase, false,
            station.ChargePoint, new ErrorHandlerChargePoint(1));
        await station.Connect();
        await station.Plug(8);
        Assert.Equal(8, consumer.LiveMeasuredCurrent.L2.AsAmpere);

        consumer.Dispose();
        // Draw waits until the charge point itself reports 12 A, so the unchanged 8 A shows that
        // the disposed consumer no longer takes its updates.
        await station.Draw(12);
        Assert.Equal(8, consumer.LiveMeasuredCurrent.L2.AsAmpere);
    }
}
