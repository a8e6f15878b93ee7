using System;
using System.IO.Ports;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Decoders;
using ModbusCommunicationManager.Settings;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Schrack i-CHARGE CION Home and Semipublic over Modbus RTU, as Schrack's "Modbus Register Tabelle
    /// CION Home und Semipublic" (13.04.2021) gives it: 57600 baud 8N1, unit id = the bus address
    /// (factory 1), holding registers only (FC 3 read, FC 6 write). It has no current, power or energy
    /// registers (those come from the external meter) and no serial number register. The current
    /// setpoint is written in whole amperes, 0 pausing; the charging release (100) is left as it is,
    /// since an RFID reader on the station drives it.
    /// </summary>
    public class ChargePointSchrackIChargeCion : ModbusChargePointDevice
    {
        private const ushort ChargingReleaseRegister = 100;
        private const ushort ChargingCurrentRegister = 101;
        private const ushort SocketLockRegister = 118;
        private const ushort RfidTagRegister = 129;
        private const ushort CpStateRegister = 139;
        private const ushort ErrorRegister = 150;
        private const ushort FirmwareVersionRegister = 832;
        private const ushort UnlockSocket = 2;

        public ChargePointSchrackIChargeCion(ChargePointParameters parameters)
            : base(parameters, null, new ModbusSerialSettings(true, SupportedBaudrates.Baud_57600, Parity.None, 8, StopBits.One))
        {
            TemperatureRegister = new DeviceRegister(303, new UInt16Decoder(Slot, "Temperature", ElectricMeterValueDecoder.Endianness.Little, 1));
        }

        internal override bool GivesRfidTag => true;
        internal override bool GivesFault => true;
        internal override bool CanUnlock => true;

        internal override (string SerialNumber, string FirmwareVersion) Identify() => ("", ReadText(FirmwareVersionRegister, 16));

        protected override void ReadState(DeviceReading reading)
        {
            // IEC 61851 CP state as an ASCII character in the low byte: A standby, B connected,
            // C charging, D charging with ventilation, U undefined.
            var state = (char)(ReadRegisters(CpStateRegister, 1)[0] & 0xFF);
            var command = ReadRegisters(ChargingReleaseRegister, 2);
            var error = ReadRegisters(ErrorRegister, 1)[0];
            reading.Car = state is 'B' or 'C' or 'D' ? CarConnection.CarConnected : CarConnection.NoCarConnected;
            reading.Charging = state is 'C' or 'D' ? ChargingState.Charging : ChargingState.NotCharging;
            reading.Status = state switch
            {
                _ when error != 0 => ChargePointStatus.Faulted,
                'A' => ChargePointStatus.Available,
                'C' or 'D' => ChargePointStatus.Charging,
                'B' when command[0] == 0 || command[1] == 0 => ChargePointStatus.SuspendedEVSE,
                'B' => ChargePointStatus.SuspendedEV,
                'E' or 'F' => ChargePointStatus.Faulted,
                _ => ChargePointStatus.Unavailable
            };
            reading.Fault = new FaultState(error == 0 ? "" : $"Error 0x{error:X4}");
            reading.RfidTag = ReadText(RfidTagRegister, 10);
        }

        /// <summary>Whole amperes, rounded down so the limit is kept; 0 pauses.</summary>
        internal override void WriteCurrent(CurrentValue current)
            => Master!.WriteSingleRegister(UnitId, ChargingCurrentRegister, (ushort)Math.Floor(current.AsAmpere));

        internal override void Unlock() => Master!.WriteSingleRegister(UnitId, SocketLockRegister, UnlockSocket);
    }
}
