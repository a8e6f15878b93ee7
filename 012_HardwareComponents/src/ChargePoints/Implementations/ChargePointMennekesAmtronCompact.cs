using System;
using System.IO.Ports;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Decoders;
using ModbusCommunicationManager.Settings;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// MENNEKES AMTRON Compact 2.0s over Modbus RTU, as its "Modbus RTU Specification" (rev 1.2, register
    /// layout 1.0.2) gives it: factory line 57600 baud 8N2, unit id = the configured satellite address
    /// (factory 50), read with FC 3, float32 written with FC 16. 32-bit values are taken high word first
    /// (the newer rev 2.5 statement; rev 1.2 said low word first). The energy manager heartbeat is
    /// written at connect and on each poll; charging is released (0x0D05) before the current limit
    /// (0x0302) is written, the order rev 2.5 gives; a pause takes the release away, since 0 A at
    /// 0x0302 means "no limit". Temperature and lifetime energy need layout 1.0.2.
    /// </summary>
    public class ChargePointMennekesAmtronCompact : ModbusChargePointDevice
    {
        private const ushort FirmwareVersionRegister = 0x0001;
        private const ushort SerialNumberRegister = 0x0013;
        private const ushort EvseStateRegister = 0x0100;
        private const ushort CurrentLimitRegister = 0x0302;
        private const ushort HeartbeatRegister = 0x0D00;
        private const ushort RequestedPhasesRegister = 0x0D04;
        private const ushort ChargingReleaseRegister = 0x0D05;
        private const ushort ErrorCodeRegister = 0x0E00;
        private const ushort Heartbeat = 0x55AA;

        public ChargePointMennekesAmtronCompact(ChargePointParameters parameters)
            : base(parameters, null, new ModbusSerialSettings(true, SupportedBaudrates.Baud_57600, Parity.None, 8, StopBits.Two))
        {
            for (ushort i = 0; i < 3; i++)
            {
                CurrentRegisters[i] = new DeviceRegister((ushort)(0x0500 + 2 * i), Float32($"CurrentL{i + 1}"));
                PowerRegisters[i] = new DeviceRegister((ushort)(0x050C + 2 * i), Float32($"PowerL{i + 1}"));
            }

            PowerSumRegister = new DeviceRegister(0x0512, Float32("PowerTotal"));
            EnergyTotalRegister = new DeviceRegister(0x1000, new Ieee754SingleDecoder(Slot, "EnergyLifetime",
                                                         ElectricMeterValueDecoder.Endianness.Little, 1000));
            TemperatureRegister = new DeviceRegister(0x0900, Float32("Temperature"));
        }

        internal override bool GivesFault => true;

        /// <summary>Reads serial number and firmware and writes the first heartbeat.</summary>
        internal override (string SerialNumber, string FirmwareVersion) Identify()
        {
            Master!.WriteSingleRegister(UnitId, HeartbeatRegister, Heartbeat);
            return (ReadText(SerialNumberRegister, 8), ReadText(FirmwareVersionRegister, 8));
        }

        protected override void ReadState(DeviceReading reading)
        {
            // The heartbeat must come at least every 10 s, or the box stops with error 200.
            Master!.WriteSingleRegister(UnitId, HeartbeatRegister, Heartbeat);
            // 0 not initialised, 1 idle, 2 EV connected, 3 preconditions valid, 4 ready (B2),
            // 5 charging, 6 error, 7 service mode.
            var state = ReadRegisters(EvseStateRegister, 1)[0];
            var released = ReadRegisters(ChargingReleaseRegister, 1)[0] == 1;
            reading.Car = state is >= 2 and <= 5 ? CarConnection.CarConnected : CarConnection.NoCarConnected;
            reading.Charging = state == 5 ? ChargingState.Charging : ChargingState.NotCharging;
            reading.Status = state switch
            {
                1 => ChargePointStatus.Available,
                5 => ChargePointStatus.Charging,
                6 => ChargePointStatus.Faulted,
                >= 2 and <= 4 when !released => ChargePointStatus.SuspendedEVSE,
                4 => ChargePointStatus.SuspendedEV,
                2 or 3 => ChargePointStatus.Preparing,
                _ => ChargePointStatus.Unavailable
            };
            // 0x0E00 active error code, 0x0E01 master-lost fallback active, 0x0E02 phases: 0 all, 1 single.
            var errors = ReadRegisters(ErrorCodeRegister, 3);
            reading.Fault = new FaultState(errors[0] == 0 ? "" : $"Error code {errors[0]}");
            reading.Phases = errors[2] == 1 ? SelectablePhasesState.SinglePhase : SelectablePhasesState.ThreePhase;
        }

        /// <summary>Releases charging and writes the limit in A as float32; 0 A takes the release away.</summary>
        internal override void WriteCurrent(CurrentValue current)
        {
            if (current.IsZero)
            {
                Master!.WriteSingleRegister(UnitId, ChargingReleaseRegister, 0);
                return;
            }

            var bits = BitConverter.SingleToInt32Bits((float)current.AsAmpere);
            Master!.WriteSingleRegister(UnitId, ChargingReleaseRegister, 1);
            Master.WriteMultipleRegisters(UnitId, CurrentLimitRegister, new[] { (ushort)(bits >> 16), (ushort)bits });
        }

        /// <summary>0 = all available phases, 1 = one phase (the box must be set up for "1 or 3").</summary>
        internal override void WritePhases(SelectablePhases phases)
            => Master!.WriteSingleRegister(UnitId, RequestedPhasesRegister, (ushort)(phases == SelectablePhases.SinglePhase ? 1 : 0));
    }
}
