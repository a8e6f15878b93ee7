/*
 * Runs the SunSpec inverter classes end to end against an in-process Modbus TCP server on
 * loopback, and checks the events and errors they raise. Each test first fills or replaces the
 * register image. It then builds InitData, whose port defaults to Serve(), so the server starts on
 * whatever image _device holds at that moment. Later Set calls change that same RegisterImage
 * object, so reads made after them see the new values. Start records the inverter for Dispose and
 * calls InitModbusConnection before StartConnecting; raised values are caught in
 * TaskCompletionSource objects and awaited with a 15 s limit.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Errors.Inverter;
using ErrorHandler.Interfaces;
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec;
using ModbusCommunicationManager.IO.Adapter;
using ModbusDevice;
using UnitValues;
using CommunicationManager = ModbusCommunicationManager.ModbusCommunicationManager;

namespace HardwareInverter.Tests;

/// <summary>
/// Each job runs through the real inverter classes and the real Modbus master against the ModbusDevice
/// stand-in on 127.0.0.1, as the app starts them: subscribe, InitModbusConnection, StartConnecting.
/// </summary>
public sealed class InverterJobTests : IDisposable
{
    /// <summary>"SunS", model 1 (firmware "1.2.3", serial "SN4711") and model 103 at 40069 filled with 0, the end marker.</summary>
    private const string SunSpec103 = "1 H 40000 \"SunS\" 1 65 \"\":40 \"1.2.3\":8 \"SN4711\":16 0 103 50 \"\":50 0xFFFF 0";

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Not readonly because some tests swap in a loaded image; this must happen before InitData()
    /// calls Serve, or the server keeps the old object.
    /// </summary>
    private RegisterImage _device = new();
    private readonly ErrorRecorder _errors = new();
    private readonly List<GenericInverter> _inverters = new();

    /// <summary>
    /// Only the TCP adapter factory is usable here; the other factory throws NotSupportedException
    /// if it is ever called.
    /// </summary>
    private readonly CommunicationManager _communicationManager = new(_ => throw new NotSupportedException(),
        (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));

    /// <summary>
    /// 40000 is where the SunSpec103 line puts the "SunS" marker: model 1 follows at 40002 and runs
    /// to 40068, and model 103 has its id at 40069 and length at 40070. The end marker 0xFFFF with
    /// length 0 sits at 40121.
    /// </summary>
    private static readonly InverterInitSunSpecData SunSpecStart = new() { SunSpecStartRegister = 40000 };

    /// <summary>
    /// When no port is given, Serve starts the listener and server as a side effect, so this must
    /// be called only after the image is ready.
    /// </summary>
    private InverterInitData InitData(int? port = null) => new()
    {
        Manufacturer = "Test",
        InverterModelName = "SunSpec",
        Slot = SlotNumber.FromSlotId(1),
        IpEndpoint = new IPEndPoint(IPAddress.Loopback, port ?? Serve()),
        ClientId = 1
    };

    /// <summary>
    /// Port 0 lets the system choose a free port, which is then read back from LocalEndpoint.
    /// </summary>
    private int Serve()
    {
        _listener.Start();
        _ = new ModbusServer(_device, TextWriter.Null).ServeTcpAsync(_listener);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    private void Start(GenericInverter inverter)
    {
        // Added first so Dispose cleans up the inverter even if a later step throws.
        _inverters.Add(inverter);
        inverter.InitModbusConnection(_communicationManager);
        inverter.StartConnecting();
    }

    private static T Await<T>(TaskCompletionSource<T> source)
    {
        // Throws through Assert after 15 s rather than blocking forever when an event never comes.
        // Because handlers use TrySetResult, the value returned is the first one raised.
        Assert.True(source.Task.Wait(TimeSpan.FromSeconds(15)), "the event was not raised");
        return source.Task.Result;
    }

    [Fact]
    public void DiscoveryFindsTheModelsAndRaisesSerialNumberAndFirmware()
    {
        _device.Set(SunSpec103);
        var inverter = new SolarInverterSunSpec(InitData(), SunSpecStart, _errors);
        var firmware = new TaskCompletionSource<string>();
        var serial = new TaskCompletionSource<string>();
        inverter.FirmwareVersionChanged += (_, e) => firmware.TrySetResult(e.Value.Value);
        inverter.SerialNumberChanged += (_, e) => serial.TrySetResult(e.Value);

        Start(inverter);

        // Asserted right after Start returns, so this relies on StartConnecting having finished
        // the connection by then.
        Assert.True(inverter.Connected);
        Assert.Equal("1.2.3", Await(firmware));
        Assert.Equal("SN4711", Await(serial));
        Assert.Empty(_errors.Active);
    }

    [Fact]
    public void StatusAcPowerAndEnergyAreReadAndRaised()
    {
        _device.Set(SunSpec103);
        // 40083 is 12 registers into the model 103 data block that starts at 40071. The trailing 0
        // is the scale factor, so 3000 × 10^0 gives the expected 3000 W.
        _device.Set("1 H 40083 3000 0"); // W, W_SF
        // u32 writes high word first: 1234567 = 0x0012D687 becomes 0x0012 at 40093 and 0xD687 at
        // 40094, followed by a scale factor of 0 at 40095.
        _device.Set("1 H 40093 u32:1234567 0"); // WH (acc32), WH_SF
        _device.Set("1 H 40107 4"); // St = MPPT
        var inverter = new SolarInverterSunSpec(InitData(), SunSpecStart, _errors);
        var power = new TaskCompletionSource<double>();
        var energy = new TaskCompletionSource<double>();
        var feedIn = new TaskCompletionSource<InverterStatus>();
        inverter.SolarAcPowerChanged += (_, e) => power.TrySetResult(e.Value.AsWatt);
        var energies = new ConcurrentQueue<double>();
        inverter.SolarAcEnergyChanged += (_, e) => energy.TrySetResult(e.Value.AsWattHour);
        // A second handler keeps every raised energy value, not only the first, for the check at
        // the end.
        inverter.SolarAcEnergyChanged += (_, e) => energies.Enqueue(e.Value.AsWattHour);
        inverter.StatusChanged += (_, e) => feedIn.TrySetResult(e.Value);

        Start(inverter);

        Assert.Equal(3000, Await(power));
        Assert.Equal(1234567, Await(energy));
        _device.Set("1 H 40093 u32:0"); // acc32 0 is no value: the next energy read fails
        var energyReadAgain = DateTime.UtcNow.AddSeconds(6); // energy is read every 5 s
        Assert.Equal(InverterStatus.OperatingFeedIn, Await(feedIn));
        _device.Set("1 H 40107 7"); // St = Fault, only the status register tells it
        // The fault comes only through the status register, and must show up as this general error
        // within 15 s.
        Assert.True(SpinWait.SpinUntil(() => _errors.Active.Contains(FunctionUnspecificErrors.SolarInverterSpecificError), 15000));
        // Up to this point, no function-specific error other than NoError has been reported.
        Assert.Empty(_errors.ReadErrors);
        // Waits past the deadline so at least one energy read of the zeroed register has taken
        // place.
        SpinWait.SpinUntil(() => DateTime.UtcNow > energyReadAgain);
        // Checks that, across all raised values, none other than 1234567 appeared after the
        // register was set to 0.
        Assert.Equal([1234567], energies.Distinct()); // a failed read keeps the last total
    }

    [Fact]
    public void FroniusMeterOnUnit200IsReadAndRaised()
    {
        _device = RegisterImage.Load(Path.Combine(AppContext.BaseDirectory, "fronius.image")); // meter on unit 200: WphA 1150
        // f32 writes the IEEE bits high word first. The test expects 5.25 to be raised from the
        // -5.25 stored here.
        _device.Set("200 H 40073 f32:-5.25"); // AphA
        var inverter = new SolarInverterSunSpec(InitData(), SunSpecStart, _errors, new FroniusSunSpec(1));
        var current = new TaskCompletionSource<double>();
        var power = new TaskCompletionSource<double>();
        inverter.MeterCurrentL1Changed += (_, e) => current.TrySetResult(e.Value.AsAmpere);
        inverter.MeterPowerL1Changed += (_, e) => power.TrySetResult(e.Value.AsWatt);

        Start(inverter);

        Assert.Equal(5.25, Await(current));
        Assert.Equal(1150, Await(power));
    }

    [Fact]
    public void SmaMeterIsFoundByItsCurrentsWhileItsPowersStillReadAsNoValue()
    {
        _device.Set(SunSpec103.Replace("1 H", "124 H")); // SunSpec on unit id + 123
        // Twelve registers of 0xFFFF starting at 31259 cover 31259..31270.
        _device.Set("1 H 31259 " + string.Concat(Enumerable.Repeat("0xFFFF ", 12))); // powers, as at installation
        // Each i32 takes two registers, high word first, so 5250 mA becomes 0x0000 0x1482 at
        // 31435..31436, which is the 5.25 A asserted below.
        _device.Set("1 H 31435 i32:5250 i32:0 i32:0"); // currents [mA]
        var inverter = new SolarInverterSunSpecSma(InitData(), SunSpecStart, _errors, new SmaSunSpec(1));
        var current = new TaskCompletionSource<double>();
        inverter.MeterCurrentL1Changed += (_, e) => current.TrySetResult(e.Value.AsAmpere);

        Start(inverter);

        Assert.True(inverter.Connected);
        Assert.Equal(5.25, Await(current));
    }

    [Fact]
    public void SolarEdgeBatteryPowerAndStateOfChargeAreReadAndRaised()
    {
        // W 3000; float32, low word first: battery -500 W (SolarEdge sign: discharge negative), 64.5 %
        _device = RegisterImage.Load(Path.Combine(AppContext.BaseDirectory, "solaredge.image"));
        var inverter = new HybridInverterSunSpec(InitData(), SunSpecStart, _errors, new SolarEdgeSunSpec(1));
        var batteryPower = new TaskCompletionSource<double>();
        var stateOfCharge = new TaskCompletionSource<float>();
        var solarPower = new TaskCompletionSource<double>();
        inverter.BatteryAcPowerChanged += (_, e) => batteryPower.TrySetResult(e.Value.AsWatt);
        inverter.StateOfChargeChanged += (_, e) => stateOfCharge.TrySetResult(e.Value.Value);
        inverter.SolarAcPowerChanged += (_, e) => solarPower.TrySetResult(e.Value.AsWatt);

        Start(inverter);

        // The image holds -500 W and the test expects 500 to be raised.
        Assert.Equal(500, Await(batteryPower));
        Assert.Equal(64.5f, Await(stateOfCharge));
        // The expected 2500 equals the image's W of 3000 minus the 500 W battery value.
        Assert.Equal(2500, Await(solarPower));
    }

    [Fact]
    public void DeviceWithoutSunSpecGivesTheWrongComponentError()
    {
        // Nothing is set at 40000, where SunSpecStart points, so there is no "SunS" marker to
        // find.
        _device.Set("1 H 0 1");
        var inverter = new SolarInverterSunSpec(InitData(), SunSpecStart, _errors);

        Start(inverter);

        Assert.False(inverter.Connected);
        // Expects exactly one active error.
        Assert.Equal([FunctionUnspecificErrors.WrongComponentFound], _errors.Active);
    }

    [Fact]
    public void UnreachableDeviceGivesTheNotReachableError()
    {
        // Binding port 0 and stopping at once yields a port number with no listener behind it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var inverter = new SolarInverterSunSpec(InitData(port), SunSpecStart, _errors);

        Start(inverter);

        Assert.False(inverter.Connected);
        Assert.Equal([FunctionUnspecificErrors.NotReachable], _errors.Active);
    }

    public void Dispose()
    {
        // Inverters are disposed before the manager they were connected through, and the listener
        // is stopped last.
        foreach (var inverter in _inverters)
            inverter.Dispose();
        _communicationManager.Dispose();
        _listener.Stop();
    }

    /// <summary>
    /// Keeps the errors the inverter reports, as the app's error handler would.
    /// </summary>
    private sealed class ErrorRecorder : IInverterErrorDelegate
    {
        /// <summary>
        /// UnsetError keeps the key with false instead of removing it, so Active filters on the
        /// value.
        /// </summary>
        private readonly ConcurrentDictionary<FunctionUnspecificErrors, bool> _active = new();

        public ConcurrentQueue<(ErrorToOperationRelationship, FunctionSpecificErrors, ushort)> ReadErrors { get; } = new();

        public FunctionUnspecificErrors[] Active => _active.Where(e => e.Value).Select(e => e.Key).ToArray();

        public void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, ushort specificIdentifier)
        {
            // NoError reports are dropped, so ReadErrors holds only actual failures.
            if (error != FunctionSpecificErrors.NoError)
                ReadErrors.Enqueue((relation, error, specificIdentifier));
        }

        public void SetError(FunctionUnspecificErrors error) => _active[error] = true;

        public void UnsetError(FunctionUnspecificErrors error) => _active[error] = false;
    }
}
