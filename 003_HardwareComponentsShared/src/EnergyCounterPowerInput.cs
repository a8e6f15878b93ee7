/*
 * Integrates power readings into an energy total. Each SetPower call adds the previous power times
 * the hours since the previous call, timed by the injected clock or by a TimeStampStopwatch when
 * none is given, and then raises EnergyValueChanged with the running total.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using HardwareComponentsShared.Events;
using Schedulers;
using UnitValues;

namespace HardwareComponentsShared
{
    public class EnergyCounterPowerInput
    {
        private EnergyValue _value;
        private TimeSpan? _lastUpdate;
        private PowerValue _lastMeasurement;
        private readonly ITimeStampSource _clock;

        public EnergyCounterPowerInput(ITimeStampSource clock = null)
        {
            _clock = clock ?? new TimeStampStopwatch();
            _value = new WattHour(0);
        }

        public event EventHandler<EnergyEventArgs> EnergyValueChanged;

        public EnergyValue Value
        {
            get => _value;
            set => _value = new WattHour(value.AsWattHour);
        }

        public void SetPower([DisallowNull] PowerValue power)
        {
            if (power.IsNaN)
            {
                // NaN readings are dropped without updating the timestamp, so the next valid
                // reading spans the gap.
                return;
            }

            var newUpdate = _clock.GetTimeStamp();
            if (_lastMeasurement != null && _lastUpdate.HasValue)
            {
                // Uses the earlier reading, not the new one: 2000 W held for 0.5 h adds 1000 Wh.
                var hours = (newUpdate - _lastUpdate).Value.TotalHours;

                _value += new WattHour(_lastMeasurement.AsWatt * hours);
            }

            EnergyValueChanged?.Invoke(this, new EnergyEventArgs(Value));
            
            _lastMeasurement = power;
            _lastUpdate = newUpdate;
        }
    }
}
