/*
 * Drives KEBA and Alfen charge points, optional external meters and charging-completed monitoring
 * against an in-process ModbusServer that serves a register image on a loopback TCP port. The
 * constructor clears two KEBA command registers and starts serving the shared image. Each test
 * builds a charge point and hands it to Started, then polls with Station.WaitFor until its events
 * or the image show the expected values. The test plays the station by setting registers in _image
 * and reads back what the charge point wrote into that same image. All charge points share one
 * manager and one ErrorRecorder, and Dispose stops the charge points before the manager and the
 * listeners.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponents.ElectricMeters;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Decoders;
using ModbusCommunicationManager.IO.Adapter;
using ModbusCommunicationManager.Settings;
using ModbusDevice;
using UnitValues;
using CoreErrors = ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors;
using MeterErrors = ErrorHandler.Errors.ExternalElectricMeter.FunctionUnspecificErrors;
using Manager = ModbusCommunicationManager.ModbusCommunicationManager;

namespace HardwareComponents.Tests;

public class ChargePointTests : IDisposable
{
    /// <summary>
    /// Unit id of the KEBA registers in the image; Register reads holding registers of this unit.
    /// </summary>
    private const byte Keba = 255;
    /// <summary>
    /// The server reads and writes this image for the charge point, and the tests edit it to change
    /// what the station reports.
    /// </summary>
    private readonly RegisterImage _image = Image("keba.image");
    /// <summary>
    /// Every listener opened by Serve is kept here so that Dispose can stop it.
    /// </summary>
    private readonly List<TcpListener> _listeners = new();
    private readonly IPEndPoint _endPoint;
    /// <summary>
    /// Only TCP is used here, so the serial port creator throws; the TCP creator wraps a new
    /// TcpClient of the requested address family with the timeout the manager passes.
    /// </summary>
    private readonly Manager _manager = new(_ => throw new NotSupportedException(),
                                            (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));
    /// <summary>
    /// Receives the error callbacks of every charge point built through Parameters; tests poll
    /// IsActive on it.
    /// </summary>
    private readonly ErrorRecorder _errors = new();
    /// <summary>
    /// Filled by Started, so every started charge point is disposed even when its test fails.
    /// </summary>
    private readonly List<IChargePoint> _chargePoints = new();


    public ChargePointTests()
    {
        // A KeContact P30 charging a car on three phases; its commands cleared, so that the first write shows.
        _image.Set("255 H 5004 0");
        _image.Set("255 H 5014 0");
        // Serving starts only after the two registers are cleared, so the first poll already sees
        // the zeros.
        _endPoint = Serve(_image).EndPoint;
    }

    /// <summary>
    /// Loads an image file from the test output directory; it is internal and static because
    /// HeidelbergRtuTests and Station load their images the same way.
    /// </summary>
    internal static RegisterImage Image(string name) => RegisterImage.Load(Path.Combine(AppContext.BaseDirectory, name));

    /// <summary>Serves the image with the ModbusDevice stand-in on 127.0.0.1 (ephemeral port).</summary>
    private (IPEndPoint EndPoint, ModbusServer Server) Serve(RegisterImage image)
    {
        // Port 0 lets the OS pick a free port; the real port is read from LocalEndpoint after
        // Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _listeners.Add(listener);
        var server = new ModbusServer(image, TextWriter.Null);
        // Not awaited: the server keeps answering in the background while the test runs.
        _ = server.ServeTcpAsync(listener);
        return ((IPEndPoint)listener.LocalEndpoint, server);
    }

    /// <summary>
    /// clientId defaults to 1; the Alfen test passes the socket number instead, and socket 2's
    /// setpoint then shows up under unit 2.
    /// </summary>
    private ChargePointParameters Parameters(IPEndPoint endPoint, byte clientId = 1) => new()
    {
        Slot = SlotNumber.FromSlotId(1),
        ClientId = clientId,
        CurrentLimits = new CurrentLimits(new Ampere(6), new Ampere(16)),
        ErrorCallbacks = _errors,
        PhaseSwitchingPossible = true,
        PhaseSwitchDelay = TimeSpan.FromMilliseconds(50),
        EndPoint = endPoint
    };

    /// <summary>
    /// Tracks the charge point before InitModbusConnection, so Dispose still covers it if
    /// initialisation throws, and only then starts connecting.
    /// </summary>
    private T Started<T>(T chargePoint) where T : IChargePoint
    {
        _chargePoints.Add(chargePoint);
        chargePoint.InitModbusConnection(_manager);
        chargePoint.StartConnecting();
        return chargePoint;
    }

    /// <summary>
    /// Builds the wrapper chain the KEBA tests use: ChargePointKeba on the shared endpoint,
    /// ChargePoint with an optional meter and monitoring, and GridInterruptableChargePoint with the
    /// chosen grid interruption type.
    /// </summary>
    private IGridInterruptableChargePoint KebaChargePoint(GridInterruptionType grid = GridInterruptionType.NoCharging,
                                                          IElectricMeter meter = null, ChargingCompletedMonitoring monitoring = null)
        => new GridInterruptableChargePoint(new ChargePoint(new ChargePointKeba(Parameters(_endPoint)), meter,
                                                             PhaseRotation.HouseL1AndChargerL1, monitoring, _errors), grid, true);

    private ushort Register(ushort address) => _image.Read(Keba, 'H', address, 1)[0];

    [Fact]
    public void ChargePointRaisesItsInitialStatesAndWhatItsRegistersHold()
    {
        // Each handler overwrites its key, so the dictionary holds the latest value of each event
        // as written from the polling thread.
        var events = new ConcurrentDictionary<string, object>();
        var chargePoint = KebaChargePoint();
        chargePoint.ConnectedChanged += (_, a) => events["connected"] = a.IsConnected;
        chargePoint.InterruptionStateChanged += (_, a) => events["interruption"] = a.Value;
        chargePoint.LoadManagementEmergencyInterruptionStateChanged += (_, a) => events["emergency"] = a.Value;
        chargePoint.GridInterruption0AStateChanged += (_, a) => events["grid"] = a.Value;
        chargePoint.StatusChanged += (_, a) => events["status"] = a.Value;
        chargePoint.CarConnectionChanged += (_, a) => events["car"] = a.Value;
        chargePoint.ChargingCurrentL3Changed += (_, a) => events["l3"] = a.Value.AsAmpere;
        chargePoint.EnergyConsumptionTotalChanged += (_, a) => events["energy"] = a.Value.AsWattHour;
        chargePoint.EnergyConsumptionLastChargeChanged += (_, a) => events["lastCharge"] = a.Value.AsWattHour;
        // Adding a CarIDChanged handler throws on this KEBA charge point.
        Assert.Throws<NotSupportedException>(() => chargePoint.CarIDChanged += (_, _) => { });

        // All handlers are attached before Started, so the first events after connecting are not
        // missed.
        Started(chargePoint);
        // Waiting for the L3 current ensures that at least one poll has been processed before the
        // energy total is set.
        Station.WaitFor(() => events.ContainsKey("l3"));
        chargePoint.SetEnergyConsumptionTotal(new WattHour(1000));   // restored from the bus, the car connected
        _image.Set("255 H 1036 u32:128456");                          // the station counts 500 Wh more

        // The total is expected to be the restored 1000 Wh plus the 500 Wh the station counted
        // afterwards: 1000 + 500 = 1500.
        Station.WaitFor(() => (double)events["energy"] > 1000 && (bool)events["connected"]);
        Assert.Equal(InterruptionState.NotInterrupted, events["interruption"]);
        Assert.Equal(InterruptionState.NotInterrupted, events["emergency"]);
        Assert.Equal(InterruptionState.NotInterrupted, events["grid"]);
        Assert.Equal(ChargePointStatus.Charging, events["status"]);
        Assert.Equal(CarConnection.CarConnected, events["car"]);
        Assert.Equal(16.1, (double)events["l3"], 3);
        Assert.Equal(1500, (double)events["energy"], 3);
        // The last-charge energy is only the station's own increment of 500 Wh, and it is waited
        // for separately.
        Station.WaitFor(() => (double)events["lastCharge"] == 500);
    }

    [Fact]
    public void CommandsAreWrittenToTheStationsRegisters()
    {
        var chargePoint = Started(KebaChargePoint());
        // The charge point enables the station when it connects; the constructor cleared this
        // register, so reading 1 proves that write happened.
        Station.WaitFor(() => Register(5014) == 1);

        chargePoint.SetChargingCurrentSetpoint(new Ampere(10)).Wait();
        // 10 A arrives as 10000, so this register holds milliamperes.
        Assert.Equal(10000, Register(5004));

        // Stop and Start toggle the same enable register between 0 and 1.
        chargePoint.SwitchOperationState(OperatingState.Stop).Wait();
        Assert.Equal(0, Register(5014));
        chargePoint.SwitchOperationState(OperatingState.Start).Wait();
        Assert.Equal(1, Register(5014));

        chargePoint.SwitchNumberOfPhases(SelectablePhases.SinglePhase).Wait();
        // Switching to one phase leaves 3 in register 5050 and 0 in register 5052.
        Assert.Equal(3, Register(5050));
        Assert.Equal(0, Register(5052));
    }

    [Fact]
    public void AlfenSocketsShareOneConnectionAndGetTheirCurrentAsFloat()
    {
        var alfen = Image("alfen.image");                  // socket 1 charging at 15.8 A, socket 2 without a car
        var (endPoint, server) = Serve(alfen);
        // One station object holds the endpoint and hands out one charge point per socket; the
        // socket number goes in as clientId, and the endpoint in the parameters is null.
        var station = new MultiChargePointAlfen(endPoint);
        var currents = new ConcurrentDictionary<int, double>();
        var sockets = new[] { (byte)1, (byte)2 }.Select(socket =>
        {
            var chargePoint = station.CreateInstance(Parameters(null, socket), PhaseRotation.HouseL1AndChargerL1, null, null);
            chargePoint.ChargingCurrentL1Changed += (_, a) => currents[socket] = a.Value.AsAmpere;
            return Started(chargePoint);
        }).ToList();

        // Both sockets must have reported an L1 current before the setpoint is written.
        Station.WaitFor(() => currents.Count == 2);
        sockets[1].SetChargingCurrentSetpoint(new Ampere(8)).Wait();
        // Socket 2's setpoint is read from unit 2 as two holding registers, high word first: 8 A
        // as an IEEE 754 single is 0x41000000, which gives registers 0x4100 and 0x0000.
        var current = alfen.Read(2, 'H', 1210, 2);
        Assert.Equal(8f, BitConverter.UInt32BitsToSingle((uint)current[0] << 16 | current[1]));
        Assert.Equal(15.8, currents[1], 3);
        // Both sockets poll through a single TCP connection to the server.
        Assert.Equal(1, server.Connections);
    }

    /// <summary>
    /// NoCharging disables the station (enable register 0) and reports the 0 A interruption as
    /// Interrupted; _6A_ContinueCharging keeps the station enabled, reports NotInterrupted and caps
    /// the current at 6 A.
    /// </summary>
    [Theory]
    [InlineData(GridInterruptionType.NoCharging, 0, InterruptionState.Interrupted)]
    [InlineData(GridInterruptionType._6A_ContinueCharging, 1, InterruptionState.NotInterrupted)]
    public void GridInterruptionStopsOrLimitsTo6A(GridInterruptionType type, ushort enabled, InterruptionState state0A)
    {
        var chargePoint = KebaChargePoint(type);
        InterruptionState? grid0A = null;
        chargePoint.GridInterruption0AStateChanged += (_, a) => grid0A = a.Value;
        Started(chargePoint);
        // Waits for the initial 16 A setpoint (16 × 1000) so that the later asserts do not race
        // that first write.
        Station.WaitFor(() => Register(5004) == 16000);

        chargePoint.SwitchGridInterruptionState(InterruptionState.Interrupted).Wait();

        Assert.Equal(enabled, Register(5014));
        Assert.Equal(state0A, grid0A);
        if (type == GridInterruptionType._6A_ContinueCharging)
        {
            // 6 A arrives as 6000, and the maximum of the load current limits is lowered to match.
            Assert.Equal(6000, Register(5004));
            Assert.Equal(6, chargePoint.LoadCurrentLimits.Max.AsAmpere);
        }
    }

    [Fact]
    public void ChargingCompletedFiresOnceTheCurrentStaysBelowTheThreshold()
    {
        var monitoring = new ChargingCompletedMonitoring(new Ampere(1), TimeSpan.FromMilliseconds(1500), 1);
        var chargePoint = KebaChargePoint(monitoring: monitoring);
        var states = new ConcurrentQueue<ChargingCompletedState>();
        chargePoint.ChargingCompletedStateChanged += (_, a) => states.Enqueue(a.Value);
        Started(chargePoint);
        // The monitor's first report, NotChargingCompleted, has to arrive before the current is
        // dropped.
        Station.WaitFor(() => states.Contains(ChargingCompletedState.NotChargingCompleted));

        // Sets all three phase currents to 500 mA, that is 0.5 A, which is below the 1 A
        // threshold.
        _image.Set("255 H 1008 u32:500 u32:500 u32:500");
        // The timestamp is taken after the write, so the measured span never exceeds how long the
        // low current was really visible, which makes the 1500 ms check a lower bound.
        var dropped = DateTime.UtcNow;

        Station.WaitFor(() => states.Contains(ChargingCompletedState.ChargingCompleted));
        Assert.True(DateTime.UtcNow - dropped >= TimeSpan.FromMilliseconds(1500));
    }

    [Fact]
    public void UnreachableStationSetsTheNotReachableError()
    {
        // Starting and then stopping a listener leaves a loopback port with nothing listening on
        // it, so the connection is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var endPoint = (IPEndPoint)closed.LocalEndpoint;
        closed.Stop();
        bool? connected = null;
        // There is no grid wrapper here; errors still reach _errors through the ErrorCallbacks in
        // Parameters.
        var chargePoint = new ChargePoint(new ChargePointKeba(Parameters(endPoint)), null, PhaseRotation.HouseL1AndChargerL1, null, null);
        chargePoint.ConnectedChanged += (_, a) => connected = a.IsConnected;

        Started(chargePoint);

        Station.WaitFor(() => _errors.IsActive(CoreErrors.NotReachable));
        Assert.False(connected);
    }

    [Fact]
    public void StationWithoutAvailableLayoutIsRefused()
    {
        // ChargePointStoehr is rejected in InitModbusConnection; it is never passed to Started, so
        // there is nothing to dispose.
        var chargePoint = new ChargePoint(new ChargePointStoehr(Parameters(_endPoint)), null, PhaseRotation.HouseL1AndChargerL1, null, null);
        Assert.Throws<NotSupportedException>(() => chargePoint.InitModbusConnection(_manager));
    }

    [Fact]
    public void ExternalMeterValuesAreDecodedScaledAndReplaceTheStations()
    {
        // The meter's registers sit under unit 7 in the same image and are served on the same
        // endpoint as the station's.
        const byte meterUnit = 7;
        _image.Set($"{meterUnit} I 10 1234");                            // 12.34 A
        _image.Set($"{meterUnit} H 20 i32:-1000");                       // int32 -1000 W
        _image.Set($"{meterUnit} H 30 f32:4.5");                         // 4.5 kWh
        _image.Set($"{meterUnit} H 40 3");                               // error code 3 >= threshold 2
        // Maps L1 current (input 10, scale 0.01), L1 power (holding 20, int32), total energy
        // (holding 30, single float, scale 1000) and an error register (holding 40) with threshold
        // 2.
        var registers = new RegistersConfiguration(
            new RegistersConfiguration<CurrentValue>(10, null, null, null, ModbusRegisterType.Input,
                new UInt16Decoder(1, "Current", ElectricMeterValueDecoder.Endianness.Little, 0.01)),
            new RegistersConfiguration<PowerValue>(20, null, null, null, ModbusRegisterType.Holding,
                new Int32Decoder(1, "Power", ElectricMeterValueDecoder.Endianness.Little, 1)),
            new RegistersConfiguration<EnergyValue>(null, null, null, 30, ModbusRegisterType.Holding,
                new Ieee754SingleDecoder(1, "Energy", ElectricMeterValueDecoder.Endianness.Little, 1000)),
            new RegisterConfigurationError(40, ModbusRegisterType.Holding,
                new UInt16Decoder(1, "Error", ElectricMeterValueDecoder.Endianness.Little, 1), 2));
        var meter = new GenericElectricMeter(1, meterUnit, registers, new ModbusAccessProvider(new ModbusIpSettings(_endPoint, false)));
        var chargePoint = KebaChargePoint(meter: meter);
        var values = new ConcurrentDictionary<string, double>();
        chargePoint.ChargingCurrentL1Changed += (_, a) => values["current"] = a.Value.AsAmpere;
        chargePoint.ChargingPowerL1Changed += (_, a) => values["power"] = a.Value.AsWatt;
        chargePoint.ChargingPowerSumChanged += (_, a) => values["powerSum"] = a.Value.AsWatt;
        chargePoint.EnergyConsumptionTotalChanged += (_, a) => values["energy"] = a.Value.AsWattHour;

        Started(chargePoint);

        // All four values must have been reported, and the error value 3 must have set
        // ComponentSpecificError.
        Station.WaitFor(() => values.Count == 4 && _errors.IsActive(MeterErrors.ComponentSpecificError));
        _image.Set($"{meterUnit} H 30 f32:5");                           // the meter counts 0.5 kWh more
        // The first energy report can be 0, so the test waits for the increment.
        Station.WaitFor(() => values["energy"] > 0);
        Assert.Equal(12.34, values["current"], 3);
        Assert.Equal(-1000, values["power"], 3);
        Assert.Equal(-1000 + 230 * (15.9 + 16.1), values["powerSum"], 3); // meter L1 + station L2, L3; not its 11040 W
        // Energy is counted from the meter's first reading: (5 − 4.5) kWh × 1000 = 500 Wh.
        Assert.Equal(500, values["energy"], 3);
    }

    [Fact]
    public void LostMeterLeavesTheEnergyTotalWhereItWas()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var meterEndPoint = (IPEndPoint)closed.LocalEndpoint;
        closed.Stop();
        // Only the energy register is configured; current, power and the error register are null.
        var registers = new RegistersConfiguration(null, null, new RegistersConfiguration<EnergyValue>(null, null, null, 30,
            ModbusRegisterType.Holding, new Ieee754SingleDecoder(1, "Energy", ElectricMeterValueDecoder.Endianness.Little, 1000)), null);
        var meter = new GenericElectricMeter(1, 7, registers, new ModbusAccessProvider(new ModbusIpSettings(meterEndPoint, false)));
        var chargePoint = KebaChargePoint(meter: meter);
        var energy = new ConcurrentQueue<double>();
        chargePoint.EnergyConsumptionTotalChanged += (_, a) => energy.Enqueue(a.Value.AsWattHour);
        // The restored total of 78000 Wh is set before starting.
        chargePoint.SetEnergyConsumptionTotal(new WattHour(78000));

        Started(chargePoint);
        Station.WaitFor(() => _errors.IsActive(MeterErrors.NotReachable));
        _image.Set("255 H 1036 u32:128456");                             // only the station counts on
        // Gives the station 2.5 s to poll and report its new count.
        Thread.Sleep(2500);

        // While the meter is configured but unreachable, every reported total stays at 78000 Wh
        // and the station's count is not used.
        Assert.All(energy, e => Assert.Equal(78000, e));
    }

    public void Dispose()
    {
        foreach (var chargePoint in _chargePoints)
            chargePoint.Dispose();
        _manager.Dispose();
        foreach (var listener in _listeners)
            listener.Stop();
    }
}
