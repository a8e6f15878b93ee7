/*
 * Event data carrying a single flag for whether the inverter-reachable error is active.
 */
using System;

namespace HardwareInverter.Events
{
    public class InverterReachableErrorEventArgs : EventArgs
    {
        public InverterReachableErrorEventArgs(bool isActive)
        {
            IsActive = isActive;
        }

        public bool IsActive { get; }
    }
}
