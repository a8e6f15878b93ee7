using System;
using System.Linq;
using System.Text;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// go-e Gemini, Gemini flex, HOMEfix and HOME+ over Modbus TCP, as go-e's Modbus description in
    /// its API v2 documentation (modbus-en, 2026-04-14) gives it: unit id 1 (set by the app), values in
    /// input registers (FC 4), commands in holding registers written with FC 16 only (FC 6 is not
    /// implemented), 32-bit values high word first. Total power is read at 0.01 W, the document's
    /// current scale (earlier revisions said 0.01 kW). The current goes to the volatile ampere register;
    /// 0 A is no valid ampere value, so pausing forces the station off and resuming sets it neutral.
    /// </summary>
    public class ChargePointGozalveLorrGeminiFlex : ModbusChargePointDevice
    {
        private const ushort CarStateRegister = 100;
        private const ushort FirmwareVersionRegister = 105;
        private const ushort ErrorRegister = 107;
        private const ushort AllowRegister = 200;
        private const ushort AmpereVolatileRegister = 299;
        private const ushort SerialNumberRegister = 304;
        private const ushort RfidCardRegister = 327;
        private const ushort PhaseSwitchModeRegister = 332;
        private const ushort ForceStateRegister = 337;
        private const ushort ForceNeutral = 0;
        private const ushort ForceOff = 1;

        public ChargePointGozalveLorrGeminiFlex(ChargePointParameters parameters) : base(parameters)
        {
            for (ushort i = 0; i < 3; i++)
            {
                CurrentRegisters[i] = new DeviceRegister((ushort)(114 + 2 * i), UInt32($"CurrentL{i + 1}", 0.1), ModbusRegisterType.Input);
            }

            PowerSumRegister = new DeviceRegister(120, UInt32("PowerTotal", 0.01), ModbusRegisterType.Input);
            EnergyTotalRegister = new DeviceRegister(128, UInt32("EnergyTotal", 100), ModbusRegisterType.Input);
        }

        internal override bool GivesRfidTag => true;
        internal override bool GivesFault => true;

        internal override (string SerialNumber, string FirmwareVersion) Identify()
            => (Encoding.ASCII.GetString(ReadBytes(SerialNumberRegister, 6)).TrimEnd('\0', ' '),
                Encoding.ASCII.GetString(ReadBytes(FirmwareVersionRegister, 2)).TrimEnd('\0', ' '));

        protected override void ReadState(DeviceReading reading)
        {
            // Car state: 0 unknown or station defective, 1 ready without car, 2 charging,
            // 3 waiting for the car, 4 charging finished with the car still connected.
            var carState = ReadRegisters(CarStateRegister, 1, ModbusRegisterType.Input)[0];
            var error = ReadRegisters(ErrorRegister, 1, ModbusRegisterType.Input)[0];
            reading.Car = carState is 2 or 3 or 4 ? CarConnection.CarConnected : CarConnection.NoCarConnected;
            reading.Charging = carState == 2 ? ChargingState.Charging : ChargingState.NotCharging;
            reading.Status = carState switch
            {
                _ when error != 0 => ChargePointStatus.Faulted,
                1 => ChargePointStatus.Available,
                2 => ChargePointStatus.Charging,
                3 => ReadRegisters(AllowRegister, 1, ModbusRegisterType.Input)[0] == 1
                    ? ChargePointStatus.Preparing
                    : ChargePointStatus.SuspendedEVSE,
                4 => ChargePointStatus.Finishing,
                _ => ChargePointStatus.Faulted
            };
            reading.Fault = new FaultState(error == 0 ? "" : $"Error {error}");
            // The last card's UID, zero-padded to 10 bytes.
            var card = ReadBytes(RfidCardRegister, 5);
            reading.RfidTag = Convert.ToHexString(card, 0, Array.FindLastIndex(card, b => b != 0) + 1);
            reading.Phases = ReadRegisters(PhaseSwitchModeRegister, 1)[0] switch
            {
                1 => SelectablePhasesState.SinglePhase,
                2 => SelectablePhasesState.ThreePhase,
                _ => null
            };
        }

        internal override void WriteCurrent(CurrentValue current)
        {
            if (current.IsZero)
            {
                Write(ForceStateRegister, ForceOff);
                return;
            }

            Write(AmpereVolatileRegister, (ushort)current.AsRoundedAmpere);
            Write(ForceStateRegister, ForceNeutral);
        }

        /// <summary>Phase switch mode 1 forces one phase, 2 three phases.</summary>
        internal override void WritePhases(SelectablePhases phases)
            => Write(PhaseSwitchModeRegister, (ushort)(phases == SelectablePhases.SinglePhase ? 1 : 2));

        private void Write(ushort address, ushort value) => Master!.WriteMultipleRegisters(UnitId, address, new[] { value });

        private byte[] ReadBytes(ushort address, ushort count)
            => ReadRegisters(address, count, ModbusRegisterType.Input).SelectMany(r => new[] { (byte)(r >> 8), (byte)r }).ToArray();
    }
}
