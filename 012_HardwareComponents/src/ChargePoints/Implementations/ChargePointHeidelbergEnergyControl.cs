using System;
using System.IO.Ports;
using HardwareComponentsShared;
using HardwareComponentsShared.Decoders;
using HardwareComponentsShared.Interfaces.Decoders;
using ModbusCommunicationManager.Settings;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Heidelberg Wallbox Energy Control over Modbus RTU, as its Modbus register-layouts document
    /// gives it: fixed 19200 baud 8E1, unit id = the bus address set on its DIP switches, measured
    /// values in input registers (FC 4), settings in holding registers (FC 3 read, FC 6 write),
    /// 32-bit values high word first. It has no serial number register; the layout version stands
    /// for the firmware. Watchdog (257) and fail-safe current (262) stay as the station has them.
    /// </summary>
    public class ChargePointHeidelbergEnergyControl : ModbusChargePointDevice
    {
        private const ushort LayoutVersionRegister = 4;
        private const ushort ChargingStateRegister = 5;
        private const ushort StandbyFunctionControlRegister = 258;
        private const ushort MaximalCurrentCommandRegister = 261;
        private const ushort StandbyDisabled = 4;

        public ChargePointHeidelbergEnergyControl(ChargePointParameters parameters)
            : base(parameters, null, new ModbusSerialSettings(true, SupportedBaudrates.Baud_19200, Parity.Even, 8, StopBits.One))
        {
            for (ushort i = 0; i < 3; i++)
            {
                CurrentRegisters[i] = Input((ushort)(6 + i), new UInt16Decoder(Slot, $"CurrentL{i + 1}", Order, 0.1));
            }

            TemperatureRegister = Input(9, new Int16Decoder(Slot, "PcbTemperature", Order, 0.1));
            PowerSumRegister = Input(14, new UInt16Decoder(Slot, "Power", Order, 1));
            EnergyTotalRegister = Input(17, UInt32("EnergySinceInstallation", 1));
        }

        private static ElectricMeterValueDecoder.Endianness Order => ElectricMeterValueDecoder.Endianness.Little;

        /// <summary>Reads the layout version and turns the standby function off, so that the station stays reachable.</summary>
        internal override (string SerialNumber, string FirmwareVersion) Identify()
        {
            var version = ReadRegisters(LayoutVersionRegister, 1, ModbusRegisterType.Input)[0];
            Master!.WriteSingleRegister(UnitId, StandbyFunctionControlRegister, StandbyDisabled);
            return ("", $"0x{version:X4}");
        }

        protected override void ReadState(DeviceReading reading)
        {
            // 2/3 A1/A2 no vehicle, 4/5 B1/B2 plugged without charging request, 6 C1 request not
            // allowed, 7 C2 charging, 8 derating (charging, reduced), 9 E, 10 F, 11 error.
            var state = ReadRegisters(ChargingStateRegister, 1, ModbusRegisterType.Input)[0];
            reading.Car = state is >= 4 and <= 8 ? CarConnection.CarConnected : CarConnection.NoCarConnected;
            reading.Charging = state is 7 or 8 ? ChargingState.Charging : ChargingState.NotCharging;
            reading.Status = state switch
            {
                2 or 3 => ChargePointStatus.Available,
                4 or 6 => ChargePointStatus.SuspendedEVSE,
                5 => ChargePointStatus.SuspendedEV,
                7 or 8 => ChargePointStatus.Charging,
                9 or 10 or 11 => ChargePointStatus.Faulted,
                _ => ChargePointStatus.Unavailable
            };
        }

        /// <summary>The maximal current command in 0.1 A; 0 stops charging.</summary>
        internal override void WriteCurrent(CurrentValue current)
            => Master!.WriteSingleRegister(UnitId, MaximalCurrentCommandRegister,
                                           (ushort)Math.Round(current.AsAmpere * 10, MidpointRounding.AwayFromZero));

        private static DeviceRegister Input(ushort address, IElectricMeterValueDecoder decoder)
            => new(address, decoder, ModbusRegisterType.Input);
    }
}
