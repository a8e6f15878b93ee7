/*
 * Event data carrying an energy value, raised by the energy counters with their running total.
 */
using System;

namespace HardwareComponentsShared.Events
{
    public class EnergyEventArgs : EventArgs
    {
        public EnergyEventArgs(UnitValues.EnergyValue value)
        {
            Value = value;
        }

        public UnitValues.EnergyValue Value { get; }
    }
}
