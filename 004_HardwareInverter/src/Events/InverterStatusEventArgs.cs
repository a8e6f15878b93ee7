/*
 * Event data carrying an InverterStatus value, which unlike the other event args stays settable
 * after construction.
 */
using System;
using HardwareInverter.DataTypes;

namespace HardwareInverter.Events
{
    public class InverterStatusEventArgs : EventArgs
    {
        public InverterStatusEventArgs(InverterStatus value)
        {
            Value = value;
        }

        public InverterStatus Value { get; set; }
    }
}
