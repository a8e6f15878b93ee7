/*
 * Contract implemented by ErrorHandlerGateway. StartEventing runs once and reports whether
 * initialization left an error, and SetInitializationError works only before it. Each DLM
 * condition has a set and unset pair that drives the three events.
 */
using ErrorHandler.Events;

namespace ErrorHandler.Interfaces
{
    public interface IErrorHandlerGateway
    {
        InitialState StartEventing();

        void SetInitializationError(Errors.InitializationErrors error);

        void SetDlmSmartMeterTimeout();
        void UnsetDlmSmartMeterTimeout();

        void HandleLoadManagementInvalidCurrentEvent(object? sender, LoadManagementInvalidCurrentEventArgs args);

        void SetOvercurrent();
        void UnsetOvercurrent();

        void SetLoadImbalanceExceeded();
        void UnsetLoadImbalanceExceeded();

        void SetSmartMeterValuesMissing();
        void UnsetSmartMeterValuesMissing();

        event EventHandler<LastErrorEventArgs> LastErrorChanged;
        event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        event EventHandler<LedCodeEventArgs> LedCodeChanged;
    }
}
