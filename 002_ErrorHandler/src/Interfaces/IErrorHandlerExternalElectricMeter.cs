/*
 * External meter error calls: per-operation errors, set and unset pairs for fixed errors, and a
 * configuration error that has no unset.
 */
namespace ErrorHandler.Interfaces
{
    public interface IErrorHandlerExternalElectricMeter
    {
        void SetExternalElectricMeterError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier);

        void SetExternalElectricMeterSpecificError();
        void UnsetExternalElectricMeterSpecificError();

        void SetExternalElectricMeterNotReachableError();
        void UnsetExternalElectricMeterNotReachableError();

        void SetExternalElectricMeterConfigurationError();
    }
}
