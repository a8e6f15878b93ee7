/*
 * Contract for a charge point error handler: core and external meter errors, load-management
 * invalid current, and events including LoadManagementInvalidCurrentChanged, whose arguments match
 * the gateway's HandleLoadManagementInvalidCurrentEvent.
 */
using ErrorHandler.Events;

namespace ErrorHandler.Interfaces
{
    public interface IErrorHandlerChargePoint : IErrorHandlerChargePointCore, IErrorHandlerExternalElectricMeter
    {
        void StartEventing();

        void SetLoadManagementInvalidCurrentError();
        void UnsetLoadManagementInvalidCurrentError();

        event EventHandler<LastErrorEventArgs> LastErrorChanged;
        event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        event EventHandler<LedCodeEventArgs> LedCodeChanged;
        event EventHandler<LoadManagementInvalidCurrentEventArgs> LoadManagementInvalidCurrentChanged;
    }
}
