using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Decoders;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Schneider EVlink Wallbox G4 Smart over Modbus TCP. Schneider's Modbus map for it
    /// (Modbus_Map_TCP_Protocol_EVlink V0.1, 2020-04-23) is not at hand; the registers are those two
    /// independent public integrations of this station agree on: unit id = the configured Modbus id,
    /// all registers holding (FC 3), commands with FC 6, 32-bit values high word first, power in kW.
    /// It gives no serial number or firmware. The station stays in remote mode only while the
    /// remote-controller life bit is set to 1 within 10 s, so every poll sets it.
    /// </summary>
    public class ChargePointSchneiderEvLink : ModbusChargePointDevice
    {
        private const ushort CpwStateRegister = 6;
        private const ushort ErrorStatusRegister = 23;
        private const ushort MaxIntensitySocketRegister = 301;
        private const ushort LifeBitRegister = 932;

        public ChargePointSchneiderEvLink(ChargePointParameters parameters) : base(parameters)
        {
            for (ushort i = 0; i < 3; i++)
            {
                CurrentRegisters[i] = new DeviceRegister((ushort)(350 + 2 * i), Float32($"CurrentL{i + 1}"));
            }

            EnergyTotalRegister = new DeviceRegister(356, UInt32("StationEnergy", 1));
            PowerSumRegister = new DeviceRegister(358, new Ieee754SingleDecoder(Slot, "ActivePower",
                                                                                ElectricMeterValueDecoder.Endianness.Little, 1000));
        }

        internal override bool GivesFault => true;

        /// <summary>Reads the CPW state, as the station has no identification registers.</summary>
        internal override (string SerialNumber, string FirmwareVersion) Identify()
        {
            ReadRegisters(CpwStateRegister, 1);
            return ("", "");
        }

        protected override void ReadState(DeviceReading reading)
        {
            Master!.WriteSingleRegister(UnitId, LifeBitRegister, 1);
            // CPW state: 0 not available, 1 available, 2 plug detected, 4/5/6 EV connected, 7 EVSE ready,
            // 8/10 EV ready, 9/11 charging, 12 stop charging, 13 alarm, 14 short circuit.
            var state = ReadRegisters(CpwStateRegister, 1)[0];
            reading.Car = state is >= 4 and <= 11 ? CarConnection.CarConnected : CarConnection.NoCarConnected;
            reading.Charging = state is 9 or 11 ? ChargingState.Charging : ChargingState.NotCharging;
            reading.Status = state switch
            {
                1 => ChargePointStatus.Available,
                2 => ChargePointStatus.Preparing,
                >= 4 and <= 7 => ReadRegisters(MaxIntensitySocketRegister, 1)[0] == 0
                    ? ChargePointStatus.SuspendedEVSE
                    : ChargePointStatus.Preparing,
                8 or 10 => ChargePointStatus.SuspendedEV,
                9 or 11 => ChargePointStatus.Charging,
                12 => ChargePointStatus.Finishing,
                13 or 14 => ChargePointStatus.Faulted,
                _ => ChargePointStatus.Unavailable
            };
            var errors = ReadUInt32(ErrorStatusRegister);
            reading.Fault = new FaultState(errors == 0 ? "" : $"Error status 0x{errors:X8}");
        }

        /// <summary>The maximum intensity of the socket in whole A; 0 pauses.</summary>
        internal override void WriteCurrent(CurrentValue current)
            => Master!.WriteSingleRegister(UnitId, MaxIntensitySocketRegister, (ushort)current.AsRoundedAmpere);
    }
}
