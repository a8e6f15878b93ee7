using System;
using System.Linq;
using System.Net;
using System.Text;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.Decoders;
using HardwareComponentsShared.Interfaces.Decoders;
using log4net;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>One register and how to decode it (in A, W, Wh, °C); Unit overrides the charge point's unit id.</summary>
    public sealed record DeviceRegister(ushort Address, IElectricMeterValueDecoder Decoder,
                                        ModbusRegisterType Type = ModbusRegisterType.Holding, byte? Unit = null);

    /// <summary>What one poll read from the station.</summary>
    public class DeviceReading : Measurements
    {
        public ChargePointStatus Status { get; set; }
        public CarConnection Car { get; set; }
        public ChargingState Charging { get; set; }
        public SelectablePhasesState? Phases { get; set; }
        public TemperatureValue? Temperature { get; set; }
        public string? RfidTag { get; set; }
        public FaultState? Fault { get; set; }
    }

    /// <summary>
    /// The Modbus side of a charge point: the master, the unit id and the register layout. A vendor
    /// class fills the registers it knows and decodes its state; one whose layout is not available
    /// sets none and is refused when its connection is initialised.
    /// </summary>
    public abstract class ModbusChargePointDevice : IDisposable
    {
        protected readonly ILog Logger;
        private readonly byte? _fixedUnitId;
        private readonly ModbusSerialSettings? _serialSettings;
        private IModbusCommunicationManager? _manager;

        protected ModbusChargePointDevice(ChargePointParameters parameters, byte? fixedUnitId = null,
                                          ModbusSerialSettings? serialSettings = null)
        {
            Parameters = parameters;
            Logger = LogManager.GetLogger(GetType().FullName + $"[{parameters.Slot.Slot}]");
            _fixedUnitId = fixedUnitId;
            _serialSettings = serialSettings;
        }

        public ChargePointParameters Parameters { get; }

        /// <summary>False for a station whose vendor register layout is not available here.</summary>
        protected virtual bool LayoutAvailable => true;

        protected ISecureModbusMaster? Master { get; private set; }

        protected byte UnitId => _fixedUnitId ?? Parameters.ClientId;

        protected uint Slot => Parameters.Slot.Slot;

        internal DeviceRegister?[] CurrentRegisters { get; } = new DeviceRegister?[3];
        internal DeviceRegister?[] PowerRegisters { get; } = new DeviceRegister?[3];
        internal DeviceRegister? PowerSumRegister { get; set; }
        internal DeviceRegister? EnergyTotalRegister { get; set; }
        internal DeviceRegister? TemperatureRegister { get; set; }

        internal virtual bool GivesRfidTag => false;
        internal virtual bool GivesFault => false;
        internal virtual bool CanUnlock => false;

        internal void InitModbusConnection(IModbusCommunicationManager manager)
        {
            if (!LayoutAvailable)
            {
                throw new NotSupportedException($"{GetType().Name}: the vendor's register layout is not available.");
            }

            _manager = manager;
        }

        /// <summary>Gets a fresh master for the next connection attempt.</summary>
        internal void Connect()
        {
            if (OwnsMaster)
            {
                Master?.Dispose();
            }

            Master = null;
            Master = CreateMaster(_manager ?? throw new InvalidOperationException("Modbus connection not initialised."));
        }

        /// <summary>
        /// False where several charge points share the master of one station, and for serial
        /// masters, which the manager shares per bus and disposes itself.
        /// </summary>
        protected virtual bool OwnsMaster => Parameters.EndPoint != null;

        /// <summary>A TCP master to the endpoint (port 0 is 502), else one on the fixed serial line.</summary>
        protected virtual ISecureModbusMaster CreateMaster(IModbusCommunicationManager manager)
        {
            if (Parameters.EndPoint is { } endPoint)
            {
                return manager.CreateModbusIP(new ModbusIpSettings(
                    new IPEndPoint(endPoint.Address, endPoint.Port == 0 ? 502 : endPoint.Port), false));
            }

            return manager.GetModbusRtu(_serialSettings
                                        ?? throw new NotSupportedException($"{GetType().Name} has no serial settings."));
        }

        /// <summary>Reads what identifies the station; throws when it answers as another device.</summary>
        internal abstract (string SerialNumber, string FirmwareVersion) Identify();

        internal DeviceReading Read()
        {
            var reading = new DeviceReading();
            for (var i = 0; i < 3; i++)
            {
                reading.Currents[i] = ReadValue(CurrentRegisters[i]) is { } a ? new Ampere(a) : null;
                reading.Powers[i] = ReadValue(PowerRegisters[i]) is { } w ? new Watt(w) : null;
            }

            reading.PowerSum = ReadValue(PowerSumRegister) is { } p ? new Watt(p) : null;
            reading.EnergyTotal = ReadValue(EnergyTotalRegister) is { } e ? new WattHour(e) : null;
            reading.Temperature = ReadValue(TemperatureRegister) is { } t ? new DegCelsius(t) : null;
            ReadState(reading);
            return reading;
        }

        /// <summary>Fills status, car connection, charging state and what else the vendor gives.</summary>
        protected abstract void ReadState(DeviceReading reading);

        /// <summary>Writes the current the station may give; 0 A pauses charging.</summary>
        internal abstract void WriteCurrent(CurrentValue current);

        internal virtual void WritePhases(SelectablePhases phases)
            => Logger.Warn($"{GetType().Name} cannot switch phases over Modbus.");

        internal virtual void Unlock() => Logger.Warn($"{GetType().Name} cannot unlock the plug over Modbus.");

        protected double? ReadValue(DeviceRegister? register)
            => register is null ? null : register.Decoder.ParseValue(ReadRegisters(register.Address, register.Decoder.RegisterSize, register.Type, register.Unit));

        protected ushort[] ReadRegisters(ushort address, ushort count, ModbusRegisterType type = ModbusRegisterType.Holding,
                                         byte? unitId = null)
        {
            var master = Master ?? throw new InvalidOperationException("Not connected.");
            return type == ModbusRegisterType.Input
                ? master.ReadInputRegisters(unitId ?? UnitId, address, count)
                : master.ReadHoldingRegisters(unitId ?? UnitId, address, count);
        }

        /// <summary>A 32-bit unsigned value, high word first.</summary>
        protected uint ReadUInt32(ushort address, ModbusRegisterType type = ModbusRegisterType.Holding)
        {
            var registers = ReadRegisters(address, 2, type);
            return ((uint)registers[0] << 16) | registers[1];
        }

        protected string ReadText(ushort address, ushort count, byte? unitId = null)
            => Encoding.ASCII.GetString(ReadRegisters(address, count, ModbusRegisterType.Holding, unitId)
                                            .SelectMany(r => new[] { (byte)(r >> 8), (byte)r }).ToArray())
                       .TrimEnd('\0', ' ');

        protected IElectricMeterValueDecoder UInt32(string name, double scaling)
            => new UInt32Decoder(Slot, name, ElectricMeterValueDecoder.Endianness.Little, scaling);

        protected IElectricMeterValueDecoder Float32(string name)
            => new Ieee754SingleDecoder(Slot, name, ElectricMeterValueDecoder.Endianness.Little, 1);

        public void Dispose()
        {
            if (OwnsMaster)
            {
                Master?.Dispose();
            }

            Master = null;
        }
    }
}
