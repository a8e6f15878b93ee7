using System.Net;
using System.Net.Sockets;
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared.DataTypes;
using ModbusCommunicationManager.IO.Adapter;
using ModbusDevice;
using UnitValues;

namespace LoadManagementPv.Tests;

/// <summary>
/// One KeContact P30 station, served by the ModbusDevice stand-in on 127.0.0.1 (ephemeral port), with the
/// real charge point of the HardwareComponents part connected to it. The test plays the station and the car
/// by setting its registers, and reads back what the charge point wrote.
/// </summary>
internal sealed class KebaStation : IDisposable
{
    private static readonly ModbusCommunicationManager.ModbusCommunicationManager Manager =
        new(_ => throw new NotSupportedException(), (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));


    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly RegisterImage _image = new();

    public KebaStation(uint slot, bool phaseSwitching, PhaseRotation rotation = PhaseRotation.HouseL1AndChargerL1)
    {
        foreach (var line in new[]
                 {
                     "1000 u32:1", "1004 u32:0", "1006 u32:0", "1008 u32:0 u32:0 u32:0", "1014 u32:22012345",
                     "1018 u32:0x01100500", "1020 u32:0", "1036 u32:0", "1500 u32:0", "1552 u32:1", "5004 16000", "5014 1",
                     "5052 1"
                 })
        {
            _image.Set("255 H " + line);
        }

        _listener.Start();
        _ = new ModbusServer(_image, TextWriter.Null).ServeTcpAsync(_listener);
        var parameters = new ChargePointParameters
        {
            Slot = SlotNumber.FromSlotId(slot),
            CurrentLimits = new CurrentLimits(new Ampere(6), new Ampere(16)),
            PhaseSwitchingPossible = phaseSwitching,
            EndPoint = (IPEndPoint)_listener.LocalEndpoint,
        };
        ChargePoint = new GridInterruptableChargePoint(
            new ChargePoint(new ChargePointKeba(parameters), null, rotation, null, null),
            GridInterruptionType.NoCharging, true);
        ChargePoint.InitModbusConnection(Manager);
        ChargePoint.ConnectedChanged += (_, args) => Connected = args.IsConnected;
        ChargePoint.CarConnectionChanged += (_, args) => CarConnected = args.IsConnected;
        ChargePoint.ChargingCurrentL3Changed += (_, args) => MeasuredL3 = args.Value.AsAmpere;
        ChargePoint.LoadManagementEmergencyInterruptionStateChanged += (_, args) => Emergency = args.Value;
    }

    public IGridInterruptableChargePoint ChargePoint { get; }

    public bool Connected { get; private set; }

    public bool CarConnected { get; private set; }

    /// <summary>L3 is raised last of the three phases, so it tells that a whole poll arrived.</summary>
    public double MeasuredL3 { get; private set; }

    public InterruptionState Emergency { get; private set; }

    /// <summary>The current the station was told to give; 0 while it is disabled.</summary>
    public double Setpoint => Read(5014) == 0 ? 0 : Read(5004) / 1000.0;

    public SelectablePhases Phases => Read(5052) == 0 ? SelectablePhases.SinglePhase : SelectablePhases.ThreePhase;

    public Task Connect()
    {
        ChargePoint.StartConnecting();
        return Until(() => Connected);
    }

    /// <summary>A car plugs in and draws the given current on every phase.</summary>
    public Task Plug(double ampere = 0)
    {
        _image.Set("255 H 1000 u32:3");
        _image.Set("255 H 1004 u32:7");
        return Draw(ampere);
    }

    public Task Draw(double ampere)
    {
        var milliAmpere = (uint)(ampere * 1000);
        _image.Set($"255 H 1008 u32:{milliAmpere} u32:{milliAmpere} u32:{milliAmpere}");
        return Until(() => CarConnected && Math.Abs(MeasuredL3 - ampere) < 0.01);
    }

    /// <summary>The station completes the phase switch it was told to make.</summary>
    public void CompletePhaseSwitch() => _image.Set($"255 H 1552 u32:{Read(5052)}");

    public static async Task Until(Func<bool> condition)
    {
        var giveUp = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > giveUp)
            {
                throw new TimeoutException("The charge point did not report in time.");
            }

            await Task.Delay(20);
        }
    }

    private ushort Read(ushort address) => _image.Read(255, 'H', address, 1)![0];

    public void Dispose()
    {
        ChargePoint.Dispose();
        _listener.Stop();
    }
}
