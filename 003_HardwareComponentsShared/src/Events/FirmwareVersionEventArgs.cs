/*
 * Event data that carries a FirmwareVersion struct to handlers reporting the component's firmware.
 */
using System;
using HardwareComponentsShared.DataTypes;

namespace HardwareComponentsShared.Events
{
    public class FirmwareVersionEventArgs : EventArgs
    {
        public FirmwareVersionEventArgs(FirmwareVersion value)
        {
            Value = value;
        }

        public FirmwareVersion Value { get; }
    }
}
