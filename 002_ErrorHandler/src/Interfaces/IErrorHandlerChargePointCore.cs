/*
 * Charge point error calls: a per-operation error keyed by relation and identifier, set and unset
 * pairs for fixed errors, and a configuration error that has no unset.
 */
using ErrorHandler.Events;

namespace ErrorHandler.Interfaces
{
    public interface IErrorHandlerChargePointCore
    {
        void SetChargePointError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier);

        void SetChargePointSpecificError();
        void UnsetChargePointSpecificError();

        void SetWrongChargerError();
        void UnsetWrongChargerError();

        void SetChargePointNotReachableError();
        void UnsetChargePointNotReachableError();

        void SetCloudError();
        void UnsetCloudError();

        void SetChargePointConfigurationError();
    }

}
