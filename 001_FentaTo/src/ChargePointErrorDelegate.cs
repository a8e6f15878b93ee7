/*
 * Turns charge point core error reports into calls on the charge point error handler.
 * Function-specific errors are forwarded unchanged with their relation and identifier. The four
 * function-unspecific kinds each map to a dedicated set method and a matching unset method, so
 * SetError and UnsetError with the same value pair up. Any other enum value throws.
 */
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Errors.ChargePointCore;
using ErrorHandler.Interfaces;
using System;

namespace FentaTo
{
    public class ChargePointErrorDelegate : IChargePointCoreErrorDelegate
    {
        private readonly IErrorHandlerChargePoint _errorHandler;

        public ChargePointErrorDelegate(IErrorHandlerChargePoint errorHandler)
        {
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// Passes relation, error and identifier straight through without checks.
        /// </summary>
        public void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error,
            ushort chargePointSpecificIdentifier)
        {
            _errorHandler.SetChargePointError(relation, error, chargePointSpecificIdentifier);
        }

        public void SetError(FunctionUnspecificErrors error)
        {
            // Each case returns right after its call, so exactly one handler method runs per
            // error.
            switch (error)
            {
                case FunctionUnspecificErrors.ChargePointSpecificError:
                    _errorHandler.SetChargePointSpecificError();
                    return;
                case FunctionUnspecificErrors.WrongComponentFound:
                    _errorHandler.SetWrongChargerError();
                    return;
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandler.SetChargePointNotReachableError();
                    return;
                case FunctionUnspecificErrors.CloudError:
                    _errorHandler.SetCloudError();
                    return;
                default:
                    // Reached for enum values outside the four mapped kinds, including undefined
                    // casts; nothing is set on the handler first.
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        public void UnsetError(FunctionUnspecificErrors error)
        {
            // Mirrors the cases in SetError one for one, so a new error kind must be added to both
            // switches.
            switch (error)
            {
                case FunctionUnspecificErrors.ChargePointSpecificError:
                    _errorHandler.UnsetChargePointSpecificError();
                    return;
                case FunctionUnspecificErrors.WrongComponentFound:
                    _errorHandler.UnsetWrongChargerError();
                    return;
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandler.UnsetChargePointNotReachableError();
                    return;
                case FunctionUnspecificErrors.CloudError:
                    _errorHandler.UnsetCloudError();
                    return;
                default:
                    // Throws the same way as SetError, so an unmapped value can be neither set nor
                    // cleared.
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }
    }
}
