/*
 * Event data wrapping one PercentageValue, fixed at construction since the property has no setter.
 */
using System;
using UnitValues;

namespace HardwareInverter.Events
{
    public class PercentageEventArgs : EventArgs
    {
        public PercentageEventArgs(PercentageValue value)
        {
            Value = value;
        }

        public PercentageValue Value { get; }
    }
}
