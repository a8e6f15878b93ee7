/*
 * Event data carrying a connection state. It can be built from the enum or from a bool, where true
 * maps to Connected and false to Disconnected; IsConnected is true only for Connected.
 */
using System;

namespace HardwareComponentsShared.Events
{
    public class ConnectedEventArgs : EventArgs
    {
        public ConnectedEventArgs(ConnectedState value)
        {
            Value = value;
        }

        public ConnectedEventArgs(bool value)
        {
            Value = value ? ConnectedState.Connected : ConnectedState.Disconnected;
        }

        public ConnectedState Value { get; }

        public bool IsConnected => Value == ConnectedState.Connected;

        public enum ConnectedState
        {
            Connected,
            Disconnected
        }
    }
}
