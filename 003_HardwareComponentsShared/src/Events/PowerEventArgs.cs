/*
 * Event data carrying a single power value from UnitValues to event handlers.
 */
using System;

namespace HardwareComponentsShared.Events
{
    public class PowerEventArgs : EventArgs
    {
        public PowerEventArgs(UnitValues.PowerValue value)
        {
            Value = value;
        }

        public UnitValues.PowerValue Value { get; }
    }
}
