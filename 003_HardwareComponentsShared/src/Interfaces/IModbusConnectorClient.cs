/*
 * Callbacks a connector drives on the device side: rebuilding IP connections, checking the
 * component, starting and stopping polling, and setting or clearing connection and error states.
 */
using HardwareComponentsShared.Events;

namespace HardwareComponentsShared.Interfaces
{
    public interface IModbusConnectorClient
    {
        void ReInitIpConnections();
        void CheckComponentAvailability();
        void StartPolling();
        void StopPolling();
        
        void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState);
        void SetNotReachableError();
        void UnsetNotReachableError();
        void SetWrongComponentError();
        void UnsetWrongComponentError();
        void SetConnected(bool isConnected);
    }
}
