/*
 * Drives a KeContact P30 charge point through the shared Modbus device base. The constructor maps
 * the per-phase current, power and energy registers with their scale factors, and ReadState turns
 * charging state, cable state, error code, RFID card and phase state into one DeviceReading.
 * Commands go out as single-register writes. A zero current pauses by disabling the station rather
 * than writing a current; any other current is written first and the station enabled after it.
 */
using HardwareComponents.Events.ChargePoints;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// KeContact P30 over Modbus TCP, as its Modbus TCP programmer's guide documents it: unit id 255,
    /// read with FC 3 as 32-bit unsigned values, high word first; commands are single 16-bit writes.
    /// </summary>
    public class ChargePointKeba : ModbusChargePointDevice
    {
        private const ushort ChargingStateRegister = 1000;
        private const ushort CableStateRegister = 1004;
        private const ushort ErrorCodeRegister = 1006;
        private const ushort SerialNumberRegister = 1014;
        private const ushort FirmwareVersionRegister = 1018;
        private const ushort RfidCardRegister = 1500;
        private const ushort PhaseSwitchStateRegister = 1552;
        private const ushort SetChargingCurrentRegister = 5004;
        private const ushort UnlockPlugRegister = 5012;
        private const ushort EnableStationRegister = 5014;
        private const ushort PhaseSwitchSourceRegister = 5050;
        private const ushort PhaseSwitchRegister = 5052;
        private const ushort PhaseSwitchSourceModbus = 3;

        public ChargePointKeba(ChargePointParameters parameters) : base(parameters, 255)
        {
            // Each value takes two registers, so L1 to L3 sit two addresses apart.
            CurrentRegisters[0] = new DeviceRegister(1008, UInt32("CurrentL1", 0.001));
            CurrentRegisters[1] = new DeviceRegister(1010, UInt32("CurrentL2", 0.001));
            CurrentRegisters[2] = new DeviceRegister(1012, UInt32("CurrentL3", 0.001));
            PowerSumRegister = new DeviceRegister(1020, UInt32("ActivePower", 0.001));
            EnergyTotalRegister = new DeviceRegister(1036, UInt32("TotalEnergy", 0.1));
        }

        internal override bool GivesRfidTag => true;
        internal override bool GivesFault => true;
        internal override bool CanUnlock => true;

        internal override (string SerialNumber, string FirmwareVersion) Identify()
            => (ReadUInt32(SerialNumberRegister).ToString(), $"0x{ReadUInt32(FirmwareVersionRegister):X8}");

        protected override void ReadState(DeviceReading reading)
        {
            var chargingState = ReadUInt32(ChargingStateRegister);
            var cableState = ReadUInt32(CableStateRegister);
            // Cable states 5 and 7: plugged in at the station and at the vehicle.
            reading.Car = cableState is 5 or 7 ? CarConnection.CarConnected : CarConnection.NoCarConnected;
            reading.Charging = chargingState == 3 ? ChargingState.Charging : ChargingState.NotCharging;
            // Arm order matters: states 0, 3 and 4 win whatever the cable says. Any other state
            // gives Available when no car is plugged. With a car, only state 2 gives SuspendedEV
            // and the rest SuspendedEVSE; for example, state 2 with cable state 1 gives Available.
            reading.Status = chargingState switch
            {
                0 => ChargePointStatus.Unavailable,
                3 => ChargePointStatus.Charging,
                4 => ChargePointStatus.Faulted,
                _ when reading.Car == CarConnection.NoCarConnected => ChargePointStatus.Available,
                2 => ChargePointStatus.SuspendedEV,
                _ => ChargePointStatus.SuspendedEVSE
            };
            var errorCode = ReadUInt32(ErrorCodeRegister);
            reading.Fault = new FaultState(errorCode == 0 ? "" : $"Error code {errorCode}");
            var rfid = ReadUInt32(RfidCardRegister);
            // Zero means no card; otherwise the 32-bit value is shown as eight hex digits, so
            // 0x1A2B becomes "00001A2B".
            reading.RfidTag = rfid == 0 ? "" : rfid.ToString("X8");
            // Only 0 counts as one phase; any other value reads as three.
            reading.Phases = ReadUInt32(PhaseSwitchStateRegister) == 0
                ? SelectablePhasesState.SinglePhase
                : SelectablePhasesState.ThreePhase;
        }

        internal override void WriteCurrent(CurrentValue current)
        {
            if (current.IsZero)
            {
                Master!.WriteSingleRegister(UnitId, EnableStationRegister, 0);
                return;
            }

            // The current goes in rounded milliamperes, so 16 A is written as 16000. Enabling the
            // station after the current is written means a resume after a pause starts with the
            // new limit already set.
            Master!.WriteSingleRegister(UnitId, SetChargingCurrentRegister, (ushort)current.AsRoundedMilliAmpere);
            Master.WriteSingleRegister(UnitId, EnableStationRegister, 1);
        }

        internal override void WritePhases(SelectablePhases phases)
        {
            // The switch source is set to Modbus before the switch register is written; in that
            // register 0 means one phase and 1 means three.
            Master!.WriteSingleRegister(UnitId, PhaseSwitchSourceRegister, PhaseSwitchSourceModbus);
            Master.WriteSingleRegister(UnitId, PhaseSwitchRegister, (ushort)(phases == SelectablePhases.SinglePhase ? 0 : 1));
        }

        internal override void Unlock() => Master!.WriteSingleRegister(UnitId, UnlockPlugRegister, 0);
    }
}
