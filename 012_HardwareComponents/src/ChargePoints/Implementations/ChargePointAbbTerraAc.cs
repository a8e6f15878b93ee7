using System.IO.Ports;
using HardwareComponents.Events.ChargePoints;
using ModbusCommunicationManager.Settings;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// ABB Terra AC wallbox over Modbus RTU, as ABB's "Terra AC Wallbox - TAC Modbus Communication"
    /// rev 1.11 documents it: unit id = the address set in TerraConfig, FC 3 read, FC 6/16 write,
    /// 32-bit values high word first. The installer sets the line in TerraConfig (no factory default);
    /// this library fixes it to 19200 baud 8E1. The energy register is the session's (it restarts at
    /// each session; the charge point adds the sessions up). Firmware bytes are shown as hex digits
    /// (the document's example 01 02 13 = v1.2.13). The 1 s poll keeps the communication timeout (4106h) alive.
    /// </summary>
    public class ChargePointAbbTerraAc : ModbusChargePointDevice
    {
        private const ushort SerialNumberRegister = 0x4000;
        private const ushort FirmwareVersionRegister = 0x4004;
        private const ushort ErrorCodeRegister = 0x4008;
        private const ushort SocketLockStateRegister = 0x400A;
        private const ushort ChargingStateRegister = 0x400C;
        private const ushort SetChargingCurrentLimitRegister = 0x4100;
        private const ushort LockSocketCableRegister = 0x4103;

        public ChargePointAbbTerraAc(ChargePointParameters parameters)
            : base(parameters, null, new ModbusSerialSettings(true, SupportedBaudrates.Baud_19200, Parity.Even, 8, StopBits.One))
        {
            CurrentRegisters[0] = new DeviceRegister(0x4010, UInt32("CurrentL1", 0.001));
            CurrentRegisters[1] = new DeviceRegister(0x4012, UInt32("CurrentL2", 0.001));
            CurrentRegisters[2] = new DeviceRegister(0x4014, UInt32("CurrentL3", 0.001));
            PowerSumRegister = new DeviceRegister(0x401C, UInt32("ActivePower", 1));
            EnergyTotalRegister = new DeviceRegister(0x401E, UInt32("SessionEnergy", 1));
        }

        internal override bool GivesFault => true;
        internal override bool CanUnlock => true;

        /// <summary>Serial as on the label (e.g. TACW22-4-4920-T0025), firmware as major.minor.patch.</summary>
        internal override (string SerialNumber, string FirmwareVersion) Identify()
        {
            var s = ReadRegisters(SerialNumberRegister, 4);
            var f = ReadRegisters(FirmwareVersionRegister, 2);
            return ($"TACW{s[0] & 0xFF:X}-{s[1] >> 8:X}-{s[2]:X4}-{(char)(s[0] >> 8)}{s[3]:X4}",
                    $"{f[0] >> 8:X}.{f[0] & 0xFF:X}.{f[1] >> 8:X}");
        }

        protected override void ReadState(DeviceReading reading)
        {
            // 0 A idle, 1 B1 pending authorization, 2 B2 EVSE ready, 3 C1 no PWM, 4 C2 charging, 5 others.
            var state = (ReadUInt32(ChargingStateRegister) >> 8) & 0x7F;
            var cableInEv = (ReadUInt32(SocketLockStateRegister) & 0x0100) != 0;
            reading.Car = state is >= 1 and <= 4 || state == 5 && cableInEv
                ? CarConnection.CarConnected
                : CarConnection.NoCarConnected;
            reading.Charging = state == 4 ? ChargingState.Charging : ChargingState.NotCharging;
            var errorCode = ReadUInt32(ErrorCodeRegister);
            reading.Fault = new FaultState(errorCode == 0 ? "" : $"Error code {errorCode}");
            reading.Status = state switch
            {
                _ when errorCode != 0 => ChargePointStatus.Faulted,
                1 => ChargePointStatus.Preparing,
                2 => ChargePointStatus.SuspendedEV,
                3 => ChargePointStatus.SuspendedEVSE,
                4 => ChargePointStatus.Charging,
                5 when cableInEv => ChargePointStatus.Finishing,
                _ => ChargePointStatus.Available
            };
        }

        /// <summary>The charging current limit in mA (32 bit, FC 16); below 6 A, and so 0 A, pauses the session.</summary>
        internal override void WriteCurrent(CurrentValue current)
        {
            var milliAmpere = (uint)current.AsRoundedMilliAmpere;
            Master!.WriteMultipleRegisters(UnitId, SetChargingCurrentLimitRegister,
                                           [(ushort)(milliAmpere >> 16), (ushort)milliAmpere]);
        }

        /// <summary>Socket versions only; the document warns not to unlock during a session.</summary>
        internal override void Unlock() => Master!.WriteSingleRegister(UnitId, LockSocketCableRegister, 0);
    }
}
