using System;
using System.Diagnostics.CodeAnalysis;
using HardwareComponentsShared.Events;
using UnitValues;

namespace HardwareComponentsShared
{
    /// <summary>
    /// Use an Energy value as input. Try to account for the fact, that some energy measurements reset to zero,
    /// when they reach a certain maximum.
    /// </summary>
    public class EnergyCounterEnergyInput
    {
        /// <summary>
        /// Raised after every accepted reading, including the first and unchanged ones.
        /// </summary>
        public event EventHandler<EnergyEventArgs> EnergyValueChanged;

        private EnergyValue _value = EnergyValue.EnergyZero;

        private EnergyValue _lastMeasurement;

        public EnergyValue Value
        {
            get => _value;
            // Stored as a fresh WattHour, so the caller's object is not shared.
            set => _value = new WattHour(value.AsWattHour);
        }

        public void SetEnergy([DisallowNull] EnergyValue energy)
        {
            if (energy.IsNaN)
            {
                // NaN readings are ignored and do not replace the last measurement.
                return;
            }

            // The first reading is only the baseline and adds nothing.
            if (_lastMeasurement is not null)
            {
                if (energy > _lastMeasurement)
                {
                    // Example: readings 100 Wh then 130 Wh add 30 Wh.
                    _value += energy - _lastMeasurement;
                }
                else if (energy < _lastMeasurement)
                {
                    // measurement was reset
                    _value += energy;
                }
            }

            // Equal readings fall through both branches and add nothing.
            EnergyValueChanged?.Invoke(this, new EnergyEventArgs(Value));
            _lastMeasurement = energy;
        }
    }
}
