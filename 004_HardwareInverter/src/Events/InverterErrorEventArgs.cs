/*
 * Event data carrying whether an inverter error condition is currently active.
 */
using System;

namespace HardwareInverter.Events
{
    public class InverterErrorEventArgs : EventArgs
    {
        public InverterErrorEventArgs(bool isActive)
        {
            IsActive = isActive;
        }

        public bool IsActive { get; }
    }
}
