using System;
using System.Linq;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Interfaces.Decoders;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// A Bender/ebee charge controller (CC612/CC613, Mennekes "ECU") over Modbus TCP with the register
    /// address set "Open Modbus Charge Control Interface (OMCCI)", as Mennekes' "ECU-BRx and ECU-BBx
    /// Modbus TCP Server Specification" rev. 1.07 documents it: any unit id is answered (255 used),
    /// holding registers (FC 3 read, FC 16 write), big-endian with 32-bit values high word first, except
    /// the error codes, which are low word and low byte first. Only registers present from firmware 5.12 on are used: energy
    /// is the sum of 200/202/204 and power the sum of 206/208/210, each skipping 0xFFFFFFFF (not
    /// available), as the document states for 5.12, where the built-in meters put the total in 200.
    /// 124 (availability, whose meaning flips at 5.22) is not used: 1000 = 0 A pauses. The RFID tag
    /// needs the station's "Allow UID Disclose". The fail-safe
    /// current (131) and communication timeout (132) stay as the station has them. It has no serial
    /// number, temperature, phase switching or unlock register.
    /// </summary>
    public class ChargePointEbee : ModbusChargePointDevice
    {
        private const ushort FirmwareVersionRegister = 100;
        private const ushort OcppStatusRegister = 104;
        private const ushort ErrorCodes4Offset = 111 - OcppStatusRegister;
        private const ushort VehicleStateRegister = 122;
        private const ushort IdTagRegister = 720;
        private const ushort HemsCurrentLimitRegister = 1000;

        public ChargePointEbee(ChargePointParameters parameters) : base(parameters, 255)
        {
            for (ushort i = 0; i < 3; i++)
            {
                CurrentRegisters[i] = new DeviceRegister((ushort)(212 + 2 * i), UInt32($"CurrentL{i + 1}", 0.001));
            }

            PowerSumRegister = new DeviceRegister(206, new PhaseSumDecoder());
            EnergyTotalRegister = new DeviceRegister(200, new PhaseSumDecoder());
        }

        internal override bool GivesRfidTag => true;
        internal override bool GivesFault => true;

        internal override (string SerialNumber, string FirmwareVersion) Identify()
            => ("", ReadText(FirmwareVersionRegister, 2));

        protected override void ReadState(DeviceReading reading)
        {
            // 104: OCPP status; 111-112: error bits 0-21, low word first and each word low byte first.
            var block = ReadRegisters(OcppStatusRegister, ErrorCodes4Offset + 2);
            var errors = (uint)Swap(block[ErrorCodes4Offset + 1]) << 16 | Swap(block[ErrorCodes4Offset]);
            // Control pilot state: 1 A, 2 B, 3 C, 4 D, 5 E.
            var vehicle = ReadRegisters(VehicleStateRegister, 1)[0];
            reading.Car = vehicle is 2 or 3 or 4 ? CarConnection.CarConnected : CarConnection.NoCarConnected;
            reading.Charging = vehicle is 3 or 4 ? ChargingState.Charging : ChargingState.NotCharging;
            reading.Status = errors != 0 ? ChargePointStatus.Faulted : block[0] switch
            {
                0 => ChargePointStatus.Available,
                1 => reading.Charging == ChargingState.Charging ? ChargePointStatus.Charging : ChargePointStatus.Suspended,
                2 => reading.Car == CarConnection.CarConnected ? ChargePointStatus.Preparing : ChargePointStatus.Available,
                4 => ChargePointStatus.Faulted,
                5 => ChargePointStatus.Preparing,
                6 => ChargePointStatus.Charging,
                7 => ChargePointStatus.SuspendedEVSE,
                8 => ChargePointStatus.SuspendedEV,
                9 => ChargePointStatus.Finishing,
                _ => ChargePointStatus.Unavailable   // 3 Unavailable, and values not documented
            };
            reading.Fault = new FaultState(errors == 0 ? "" : $"Error codes 0x{errors:X6}");
            // 20 ASCII characters, padded with blanks on the left; all blanks when there is none.
            reading.RfidTag = ReadText(IdTagRegister, 10).Trim();
        }

        /// <summary>The HEMS current limit in whole amperes (rounded down); 0 pauses charging.</summary>
        internal override void WriteCurrent(CurrentValue current)
            => Master!.WriteMultipleRegisters(UnitId, HemsCurrentLimitRegister, new[] { (ushort)Math.Floor(current.AsAmpere) });

        private static ushort Swap(ushort word) => (ushort)(word << 8 | word >> 8);

        /// <summary>The sum of the three 32-bit phase values (high word first) that do not read 0xFFFFFFFF.</summary>
        private sealed class PhaseSumDecoder : IElectricMeterValueDecoder
        {
            public ushort RegisterSize => 6;

            public double ParseValue(ushort[] registerValues)
                => Enumerable.Range(0, 3).Select(i => (uint)registerValues[2 * i] << 16 | registerValues[2 * i + 1])
                             .Where(v => v != uint.MaxValue).Sum(v => (double)v);
        }
    }
}
