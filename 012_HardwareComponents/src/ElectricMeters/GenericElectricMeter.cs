/*
 * Reads a configured Modbus meter into a shared Measurements object: current and power per phase,
 * total energy from one sum register or as the sum of the phase registers, and an error flag from
 * a threshold. InitModbusConnection must run before the first Read. Read then creates the master
 * from the access provider and reuses it on later reads. Any failure during a read drops the
 * master and rethrows, so the next Read starts with a fresh one. Read and Dispose dispose the
 * master only when the provider owns it.
 */
using System;
using System.Linq;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.Interfaces.Decoders;
using log4net;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using UnitValues;

namespace HardwareComponents.ElectricMeters
{
    /// <summary>
    /// A Modbus meter whose registers, decoders and scaling are configured: reads current, power and
    /// energy (per phase or as a sum) and its error register.
    /// </summary>
    public class GenericElectricMeter : IElectricMeter
    {
        private readonly ILog _logger;
        private readonly byte _modbusClientId;
        private readonly RegistersConfiguration _registers;
        private readonly ModbusAccessProvider _accessProvider;
        private IModbusCommunicationManager? _manager;
        /// <summary>
        /// Null until the first Read, and again after a failed read or Dispose; null makes the next
        /// Read build a new master.
        /// </summary>
        private ISecureModbusMaster? _master;

        public GenericElectricMeter(uint slot, byte modbusClientId, RegistersConfiguration registers,
                                    ModbusAccessProvider accessProvider)
        {
            _logger = LogManager.GetLogger(GetType().FullName + $"[{slot}]");
            _modbusClientId = modbusClientId;
            _registers = registers;
            _accessProvider = accessProvider;
        }

        /// <summary>
        /// Changes only when an error register is configured and the read gets that far; otherwise
        /// it keeps its last value, false at first.
        /// </summary>
        public bool HasDeviceError { get; private set; }

        public void InitModbusConnection(IModbusCommunicationManager modbusCommunicationManager)
            => _manager = modbusCommunicationManager;

        /// <summary>
        /// The phase indexes the three-entry Phases array, so only 0 to 2 are valid. Every
        /// measurand other than Current and Power is answered from the energy group, whatever the
        /// phase.
        /// </summary>
        public bool Gives(Measurand measurand, int phase = 0) => measurand switch
        {
            Measurand.Current => _registers.Current?.Phases[phase] is not null,
            Measurand.Power => _registers.Power?.Phases[phase] is not null,
            _ => _registers.Energy is not null
        };

        /// <summary>
        /// Only quantities with a configured register are written, so Currents, Powers and
        /// EnergyTotal keep whatever `into` already held for the rest. PowerSum is the exception.
        /// </summary>
        public void Read(Measurements into)
        {
            try
            {
                _master ??= _accessProvider.CreateMaster(_manager ?? throw new InvalidOperationException("Modbus connection not initialised."));
                for (var i = 0; i < 3; i++)
                {
                    if (ReadPhase(_registers.Current, i) is { } current)
                    {
                        into.Currents[i] = new Ampere(current);
                    }

                    if (ReadPhase(_registers.Power, i) is { } power)
                    {
                        into.Powers[i] = new Watt(power);
                    }
                }

                // PowerSum is cleared even when only current registers are configured.
                if (_registers.Current is not null || _registers.Power is not null)
                {
                    into.PowerSum = null;   // the sum of the meter's phases replaces the station's
                }

                if (_registers.Energy is { } energy)
                {
                    // A configured sum register wins. Otherwise OfType skips null phase addresses:
                    // with L1 and L3 decoding 1200 and 800 the total is 2000 Wh. With no addresses
                    // at all the total is 0.
                    into.EnergyTotal = new WattHour(energy.Sum is { } sum
                        ? Read(sum, energy.RegisterType, energy.Decoder)
                        : energy.Phases.OfType<ushort>().Sum(a => Read(a, energy.RegisterType, energy.Decoder)));
                }

                if (_registers.Error is { } error)
                {
                    // Compares the decoded value: with threshold 1, any non-zero reading sets the
                    // flag.
                    HasDeviceError = Read(error.Address, error.RegisterType, error.Decoder) >= error.ErrorThreshold;
                }
            }
            catch (Exception e)
            {
                _logger.Debug($"Reading the meter failed: {e.Message}");
                // A TCP master is disposed here. A serial master is only forgotten, because the
                // manager keeps it for the bus and hands it out again.
                if (_accessProvider.OwnsMaster)
                {
                    _master?.Dispose();
                }

                _master = null;
                // Rethrows the original exception, so the caller sees the real failure after
                // cleanup.
                throw;
            }
        }

        public void Dispose()
        {
            if (_accessProvider.OwnsMaster)
            {
                _master?.Dispose();
            }

            _master = null;
        }

        /// <summary>
        /// Returns null when the group or that phase's address is not configured, and the caller
        /// then leaves that phase untouched.
        /// </summary>
        private double? ReadPhase<T>(RegistersConfiguration<T>? registers, int phase)
            => registers?.Phases[phase] is { } address ? Read(address, registers.RegisterType, registers.Decoder) : null;

        /// <summary>
        /// Reads RegisterSize registers at the meter's client id. The ! relies on Read having
        /// created _master first.
        /// </summary>
        private double Read(ushort address, ModbusRegisterType type, IElectricMeterValueDecoder decoder)
            => decoder.ParseValue(type == ModbusRegisterType.Input
                                      ? _master!.ReadInputRegisters(_modbusClientId, address, decoder.RegisterSize)
                                      : _master!.ReadHoldingRegisters(_modbusClientId, address, decoder.RegisterSize));
    }
}
