/*
 * Event data carrying a serial number as a plain string, not as the SerialNumber struct.
 */
using System;

namespace HardwareComponentsShared.Events
{
    public class SerialNumberEventArgs : EventArgs
    {
        public SerialNumberEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
