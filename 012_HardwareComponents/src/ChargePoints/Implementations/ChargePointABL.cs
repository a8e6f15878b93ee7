using System.IO.Ports;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Exceptions;
using HardwareComponentsShared.Interfaces.Decoders;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// ABL eMH1 (EVCC2/3 charge controller) over Modbus ASCII, as ABL's "EVCC2/3 — API subset for
    /// external applications" (05 0015 20 Rev. B) documents it: fixed 38400 baud 8E1, unit id = the
    /// device id (1–16, default 1), FC 3 read and FC 16 write only, each block read with its fixed
    /// length; the high byte of a block's first register echoes its address. Currents in 0.1 A,
    /// where 0x03E8 (no internal meter, or state A) reads 0 A; no power, energy or temperature. The
    /// current is set as PWM duty cycle ×10 (I / 0.06 A), 100 % means no current.
    /// </summary>
    public class ChargePointABL : ModbusChargePointDevice
    {
        private const ushort DeviceIdRegister = 0x0001;      // 2 registers
        private const ushort SetIcmaxRegister = 0x0014;
        private const ushort CurrentFullRegister = 0x002E;   // 5 registers
        private const ushort SerialNumberRegister = 0x0050;  // 8 registers
        private const ushort NoCurrentDuty = 1000;

        public ChargePointABL(ChargePointParameters parameters) : base(parameters)
        {
            for (var i = 0; i < 3; i++)
            {
                CurrentRegisters[i] = new DeviceRegister(CurrentFullRegister, new PhaseCurrentDecoder(i));
            }
        }

        protected override ISecureModbusMaster CreateMaster(IModbusCommunicationManager manager)
            => manager.GetModbusAscii(new ModbusSerialSettings(true, SupportedBaudrates.Baud_38400, Parity.Even, 8, StopBits.One));

        internal override (string SerialNumber, string FirmwareVersion) Identify()
        {
            var id = ReadRegisters(DeviceIdRegister, 2);
            if (id[0] >> 8 != DeviceIdRegister)
            {
                throw new ComponentNotIdentifiableException($"Register 1 echoes 0x{id[0] >> 8:X2}.");
            }

            // The serial block starts with its echo 0x50 ('P') and NUL, then 14 characters.
            return (ReadText(SerialNumberRegister, 8)[1..].TrimStart('\0'), $"V{id[1] >> 12}.{(id[1] >> 8) & 0xF}");
        }

        protected override void ReadState(DeviceReading reading)
        {
            // State in the low byte: A1 waiting, B1 EV asks, B2 EV may charge, Cx charging,
            // Ex disabled/setup, Fx fault. 0x002F bit 15: EV connected; bits 11-0: duty cycle ×10.
            var block = ReadRegisters(CurrentFullRegister, 5);
            var state = block[0] & 0xFF;
            var charging = state >> 4 == 0xC;
            reading.Car = (block[1] & 0x8000) != 0 || state is 0xB1 or 0xB2 || charging
                ? CarConnection.CarConnected
                : CarConnection.NoCarConnected;
            reading.Charging = charging ? ChargingState.Charging : ChargingState.NotCharging;
            reading.Status = (state >> 4) switch
            {
                0xA => ChargePointStatus.Available,
                0xB when state == 0xB1 => ChargePointStatus.Preparing,
                0xB => (block[1] & 0x0FFF) == NoCurrentDuty ? ChargePointStatus.SuspendedEVSE : ChargePointStatus.SuspendedEV,
                0xC => ChargePointStatus.Charging,
                0xF => ChargePointStatus.Faulted,
                _ => ChargePointStatus.Unavailable
            };
        }

        /// <summary>Icmax as duty cycle ×10 = I / 0.06 A, rounded down; 0 A writes 100 % (no current).</summary>
        internal override void WriteCurrent(CurrentValue current)
            => Master!.WriteMultipleRegisters(UnitId, SetIcmaxRegister,
                                              new[] { current.IsZero ? NoCurrentDuty : (ushort)(current.AsAmpere * 50 / 3) });

        /// <summary>One phase current out of the full current block (0x0030-0x0032, 0.1 A).</summary>
        private sealed class PhaseCurrentDecoder(int phase) : IElectricMeterValueDecoder
        {
            public ushort RegisterSize => 5;

            public double ParseValue(ushort[] registerValues)
                => registerValues[2 + phase] == 0x03E8 ? 0 : registerValues[2 + phase] * 0.1;
        }
    }
}
