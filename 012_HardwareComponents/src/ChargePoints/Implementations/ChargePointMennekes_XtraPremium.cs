using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared;
using HardwareComponentsShared.Decoders;
using HardwareComponentsShared.Interfaces.Decoders;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// MENNEKES AMTRON Xtra / Premium (HCC3 controller) over Modbus TCP, as MENNEKES' "Description:
    /// access to AMTRON with HCC3 via MODBUS-TCP" (v01, 2021-06-25) documents it: unit id 255, state
    /// and measurements in input registers (FC 4), commands in holding registers written with FC 6
    /// (FC 16 is not offered); 32-bit values low word first. It has no per-phase currents, no lifetime
    /// energy and no firmware register: the session energy is given as the energy register, which the
    /// charge point adds up across sessions. Pause and resume are the documented change-charge-state
    /// commands.
    /// </summary>
    public class ChargePointMennekes_XtraPremium : ModbusChargePointDevice
    {
        private const ushort TemperatureInternalRegister = 0x0300;
        private const ushort CpStateRegister = 0x0302;
        private const ushort SerialNumberRegister = 0x030B;
        private const ushort SessionEnergyRegister = 0x030D;
        private const ushort ActivePowerRegister = 0x030F;
        private const ushort CurrentLimitRegister = 0x0400;
        private const ushort ChangeChargeStateRegister = 0x0401;
        private const ushort Pause = 1;
        private const ushort Continue = 2;

        public ChargePointMennekes_XtraPremium(ChargePointParameters parameters) : base(parameters, 255)
        {
            TemperatureRegister = new DeviceRegister(TemperatureInternalRegister,
                new Int16Decoder(Slot, "TemperatureInternal", ElectricMeterValueDecoder.Endianness.Little, 1), ModbusRegisterType.Input);
            PowerSumRegister = new DeviceRegister(ActivePowerRegister, LowWordFirst("ActivePower"), ModbusRegisterType.Input);
            EnergyTotalRegister = new DeviceRegister(SessionEnergyRegister, LowWordFirst("SessionEnergy"), ModbusRegisterType.Input);
        }

        internal override bool GivesFault => true;

        internal override (string SerialNumber, string FirmwareVersion) Identify()
        {
            var serial = ReadRegisters(SerialNumberRegister, 2, ModbusRegisterType.Input);
            return ((((uint)serial[1] << 16) | serial[0]).ToString(), "");
        }

        protected override void ReadState(DeviceReading reading)
        {
            // CP state: 0 bad, 1/2 A1/A2, 3/4 B1/B2, 5/6 C1/C2, 7/8 D1/D2. AMTRON state: 0 idle,
            // 1 standby authorize, 2 standby connect, 3 charging, 4 paused, 5 terminated, 6 error.
            var registers = ReadRegisters(CpStateRegister, 4, ModbusRegisterType.Input);
            var (cp, error, state) = (registers[0], registers[2], registers[3]);
            reading.Car = cp is >= 3 and <= 8 ? CarConnection.CarConnected : CarConnection.NoCarConnected;
            reading.Status = (state, error) switch
            {
                (_, 30 or 103) => ChargePointStatus.Unavailable,
                (6, _) or (_, not 0) => ChargePointStatus.Faulted,
                _ when cp == 0 => ChargePointStatus.Faulted,
                (1 or 2, _) => ChargePointStatus.Preparing,
                (3, _) => cp is 6 or 8 ? ChargePointStatus.Charging : ChargePointStatus.SuspendedEV,
                (4, _) => ChargePointStatus.SuspendedEVSE,
                (5, _) when reading.Car == CarConnection.CarConnected => ChargePointStatus.Finishing,
                _ => ChargePointStatus.Available
            };
            reading.Charging = reading.Status == ChargePointStatus.Charging ? ChargingState.Charging : ChargingState.NotCharging;
            reading.Fault = new FaultState(error == 0 ? "" : $"Error code {error}");
        }

        /// <summary>The customer current limitation in whole A, then Continue; 0 A sends Pause.</summary>
        internal override void WriteCurrent(CurrentValue current)
        {
            if (current.IsZero)
            {
                Master!.WriteSingleRegister(UnitId, ChangeChargeStateRegister, Pause);
                return;
            }

            Master!.WriteSingleRegister(UnitId, CurrentLimitRegister, (ushort)current.AsRoundedAmpere);
            Master.WriteSingleRegister(UnitId, ChangeChargeStateRegister, Continue);
        }

        private IElectricMeterValueDecoder LowWordFirst(string name)
            => new UInt32Decoder(Slot, name, ElectricMeterValueDecoder.Endianness.Big, 1);
    }
}
