/*
 * Event data carrying one current value from the UnitValues library to subscribers.
 */
using System;

namespace HardwareComponentsShared.Events
{
    public class CurrentEventArgs : EventArgs
    {
        public CurrentEventArgs(UnitValues.CurrentValue value)
        {
            Value = value;
        }

        public UnitValues.CurrentValue Value { get; }
    }
}
