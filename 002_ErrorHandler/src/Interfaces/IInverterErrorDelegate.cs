/*
 * Error calls an inverter component makes, using the public inverter error numbers for fixed
 * errors.
 */
namespace ErrorHandler.Interfaces
{
    public interface IInverterErrorDelegate
    {
        void SetError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier);
        void SetError(Errors.Inverter.FunctionUnspecificErrors error);
        void UnsetError(Errors.Inverter.FunctionUnspecificErrors error);
    }
}
