/*
 * Contract implemented by ErrorHandlerInverter. StartEventing may be called again, and
 * SetInverterConfigurationError works only before it. Per-operation and fixed errors drive the
 * three events, which report the most severe active error.
 */
using ErrorHandler.Events;

namespace ErrorHandler.Interfaces
{
    public interface IErrorHandlerInverter
    {
        void StartEventing();

        void SetInverterError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier);

        void SetSolarInverterSpecificError();
        void UnsetSolarInverterSpecificError();

        void SetBatteryInverterSpecificError();
        void UnsetBatteryInverterSpecificError();

        void SetWrongInverterError();
        void UnsetWrongInverterError();

        void SetInverterNotReachableError();
        void UnsetInverterNotReachableError();

        void SetInverterConfigurationError();

        event EventHandler<LastErrorEventArgs> LastErrorChanged;
        event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        event EventHandler<LedCodeEventArgs> LedCodeChanged;
    }
}
