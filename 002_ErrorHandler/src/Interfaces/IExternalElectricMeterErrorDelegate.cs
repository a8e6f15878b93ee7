/*
 * Error calls an external meter component makes: per-operation errors, plus set and unset of
 * public fixed errors.
 */
namespace ErrorHandler.Interfaces
{
    public interface IExternalElectricMeterErrorDelegate
    {
        void SetError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier);
        void SetError(Errors.ExternalElectricMeter.FunctionUnspecificErrors error);
        void UnsetError(Errors.ExternalElectricMeter.FunctionUnspecificErrors error);
    }
}
