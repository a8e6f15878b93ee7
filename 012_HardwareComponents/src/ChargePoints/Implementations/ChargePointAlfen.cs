/*
 * Drives the sockets of an Alfen station over one Modbus TCP link. The station object creates that
 * link's master lazily, at most once, and hands the same master to each socket. Each socket's
 * device class gets its master from the station and does not own it. It identifies the product
 * through unit id 200, reads the mode 3 state text and the phase setting on each reading, and
 * writes the current as a 32-bit float. CreateInstance wraps each socket device in a ChargePoint.
 */
using System;
using System.Net;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Decoders;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// An Alfen Eve station: one Modbus TCP connection per IP endpoint, shared by its sockets, which
    /// are told apart by their Modbus unit id (1 or 2).
    /// </summary>
    public class MultiChargePointAlfen : IMultiChargePoint
    {
        /// <summary>
        /// Guards the lazy creation, so sockets asking at the same time still share one master.
        /// </summary>
        private readonly object _lock = new();
        private ISecureModbusMaster? _master;

        public MultiChargePointAlfen(IPEndPoint ipEndPoint)
        {
            ModbusIPEndPoint = ipEndPoint;
        }

        public IPEndPoint ModbusIPEndPoint { get; }

        public IChargePoint CreateInstance(ChargePointParameters parameters, PhaseRotation phaseRotation,
                                           IElectricMeter? electricMeter, ChargingCompletedMonitoring? monitoring)
            => new ChargePoint(new ChargePointAlfen(parameters, this), electricMeter, phaseRotation, monitoring, null);

        internal ISecureModbusMaster GetMaster(IModbusCommunicationManager manager)
        {
            lock (_lock)
            {
                // Built only on the first call; later calls return the same master even if they
                // pass another manager. An endpoint with port 0 connects on 502; any other port is
                // used as given.
                return _master ??= manager.CreateModbusIP(new ModbusIpSettings(
                    new IPEndPoint(ModbusIPEndPoint.Address, ModbusIPEndPoint.Port == 0 ? 502 : ModbusIPEndPoint.Port), false));
            }
        }
    }

    /// <summary>
    /// One socket of an Alfen Eve, as Alfen's Modbus TCP/IP slave implementation for the NG9xx platform
    /// documents it: product data at unit id 200, socket data at the socket's unit id, FC 3, 32-bit
    /// floats (64-bit for energy) high word first. The current set at 1210 is valid for 60 s, so the
    /// charge point rewrites it.
    /// </summary>
    internal class ChargePointAlfen : ModbusChargePointDevice
    {
        private const byte ProductUnitId = 200;
        private const ushort ManufacturerRegister = 117;
        private const ushort FirmwareVersionRegister = 123;
        private const ushort SerialNumberRegister = 157;
        private const ushort TemperatureRegisterAddress = 1102;
        private const ushort Mode3StateRegister = 1201;
        private const ushort MaxCurrentRegister = 1210;
        private const ushort PhasesRegister = 1215;

        private readonly MultiChargePointAlfen _station;

        public ChargePointAlfen(ChargePointParameters parameters, MultiChargePointAlfen station) : base(parameters)
        {
            _station = station;
            for (ushort i = 0; i < 3; i++)
            {
                // Two registers per float: i = 0, 1, 2 gives currents at 320, 322 and 324, and
                // powers at 338, 340 and 342.
                CurrentRegisters[i] = new DeviceRegister((ushort)(320 + 2 * i), Float32($"CurrentL{i + 1}"));
                PowerRegisters[i] = new DeviceRegister((ushort)(338 + 2 * i), Float32($"PowerL{i + 1}"));
            }

            PowerSumRegister = new DeviceRegister(344, Float32("PowerSum"));
            // Read from the product unit id 200 rather than from the socket's own unit id.
            TemperatureRegister = new DeviceRegister(TemperatureRegisterAddress, Float32("Temperature"), Unit: ProductUnitId);
            EnergyTotalRegister = new DeviceRegister(374, new Ieee754DoubleDecoder(Slot, "EnergyDelivered",
                                                         ElectricMeterValueDecoder.Endianness.Little, 1));
        }

        /// <summary>
        /// Tells the base class that the master belongs to the station, because other sockets use
        /// it too.
        /// </summary>
        protected override bool OwnsMaster => false;

        protected override ISecureModbusMaster CreateMaster(IModbusCommunicationManager manager) => _station.GetMaster(manager);

        internal override (string SerialNumber, string FirmwareVersion) Identify()
        {
            var manufacturer = ReadText(ManufacturerRegister, 5, ProductUnitId);
            // A case-insensitive prefix check; any other manufacturer text throws, so
            // identification fails.
            if (!manufacturer.StartsWith("Alfen", StringComparison.OrdinalIgnoreCase))
            {
                throw new HardwareComponentsShared.Exceptions.ComponentNotIdentifiableException($"Manufacturer is '{manufacturer}'.");
            }

            // Serial number (11 registers) and firmware (17 registers), both read from unit id
            // 200.
            return (ReadText(SerialNumberRegister, 11, ProductUnitId), ReadText(FirmwareVersionRegister, 17, ProductUnitId));
        }

        protected override void ReadState(DeviceReading reading)
        {
            // IEC 61851 mode 3 state: A no vehicle, B connected, C/D charging (x2 = station allows it), E/F error.
            var state = ReadText(Mode3StateRegister, 5);
            // Empty text counts as no car, and so do A, E and F; any other first letter counts as
            // a connected car.
            reading.Car = state.Length == 0 || state[0] is 'A' or 'E' or 'F' ? CarConnection.NoCarConnected : CarConnection.CarConnected;
            reading.Charging = state is "C2" or "D2" ? ChargingState.Charging : ChargingState.NotCharging;
            // Traced: "B2" gives SuspendedEV and "C1" gives SuspendedEVSE. Only the exact texts
            // "E" and "F" map to Faulted; "A" or any unlisted text maps to Available.
            reading.Status = state switch
            {
                "C2" or "D2" => ChargePointStatus.Charging,
                "B2" => ChargePointStatus.SuspendedEV,
                "B1" or "C1" or "D1" => ChargePointStatus.SuspendedEVSE,
                "E" or "F" => ChargePointStatus.Faulted,
                _ => ChargePointStatus.Available
            };
            // A register value of 1 means single phase; every other value means three phase.
            reading.Phases = ReadRegisters(PhasesRegister, 1)[0] == 1 ? SelectablePhasesState.SinglePhase : SelectablePhasesState.ThreePhase;
        }

        internal override void WriteCurrent(CurrentValue current)
        {
            // The float's bits are sent high word first: 16 A is 0x41800000, written as [0x4180,
            // 0x0000].
            var bits = BitConverter.SingleToInt32Bits((float)current.AsAmpere);
            Master!.WriteMultipleRegisters(UnitId, MaxCurrentRegister, new[] { (ushort)(bits >> 16), (ushort)bits });
        }

        /// <summary>
        /// Writes the enum's value as it is, so the register receives 1 or 3.
        /// </summary>
        internal override void WritePhases(SelectablePhases phases)
            => Master!.WriteSingleRegister(UnitId, PhasesRegister, (ushort)phases);
    }
}
