/*
 * Describes what a GenericElectricMeter reads: one group per quantity, with three phase addresses,
 * an optional sum address, a register type and a decoder shared by every address of the group,
 * plus an optional error register and threshold. T only tags the quantity and is not used inside
 * the class.
 */
using HardwareComponentsShared;
using HardwareComponentsShared.Interfaces.Decoders;
using UnitValues;

namespace HardwareComponents.ElectricMeters
{
    /// <summary>The registers of one quantity (A, W or Wh after decoding); a null address is not read.</summary>
    public class RegistersConfiguration<T>
    {
        public RegistersConfiguration(ushort? l1, ushort? l2, ushort? l3, ushort? sum,
                                      ModbusRegisterType registerType, IElectricMeterValueDecoder decoder)
        {
            // Indices 0 to 2 are L1 to L3, matching the meter's three-phase loop.
            Phases = [l1, l2, l3];
            Sum = sum;
            RegisterType = registerType;
            Decoder = decoder;
        }

        public ushort?[] Phases { get; }

        /// <summary>
        /// Read only for energy, where it replaces the phase registers; current and power groups
        /// ignore it.
        /// </summary>
        public ushort? Sum { get; }

        public ModbusRegisterType RegisterType { get; }

        public IElectricMeterValueDecoder Decoder { get; }
    }

    /// <summary>The meter's error register: a value at or above the threshold is a meter error.</summary>
    public class RegisterConfigurationError
    {
        public RegisterConfigurationError(ushort address, ModbusRegisterType registerType,
                                          IElectricMeterValueDecoder decoder, ushort errorThreshold)
        {
            Address = address;
            RegisterType = registerType;
            Decoder = decoder;
            ErrorThreshold = errorThreshold;
        }

        public ushort Address { get; }

        public ModbusRegisterType RegisterType { get; }

        public IElectricMeterValueDecoder Decoder { get; }

        /// <summary>
        /// Compared with &gt;=, so threshold 1 flags any non-zero decoded value.
        /// </summary>
        public ushort ErrorThreshold { get; }
    }

    /// <summary>
    /// A null group is never read, and Gives reports that quantity as not given.
    /// </summary>
    public class RegistersConfiguration
    {
        public RegistersConfiguration(RegistersConfiguration<CurrentValue>? current, RegistersConfiguration<PowerValue>? power,
                                      RegistersConfiguration<EnergyValue>? energy, RegisterConfigurationError? error)
        {
            Current = current;
            Power = power;
            Energy = energy;
            Error = error;
        }

        public RegistersConfiguration<CurrentValue>? Current { get; }

        public RegistersConfiguration<PowerValue>? Power { get; }

        public RegistersConfiguration<EnergyValue>? Energy { get; }

        public RegisterConfigurationError? Error { get; }
    }
}
