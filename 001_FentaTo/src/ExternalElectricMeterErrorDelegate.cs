/*
 * Turns error reports from an external electric meter into calls on the charge point error handler
 * that the constructor receives. Errors tied to a specific function are passed through with their
 * meter identifier unchanged. Errors not tied to a function are mapped by kind to dedicated set
 * and unset calls on the handler.
 */
using ErrorHandler.Errors.ExternalElectricMeter;
using System;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Interfaces;

namespace FentaTo
{
    public class ExternalElectricMeterErrorDelegate : IExternalElectricMeterErrorDelegate
    {
        private readonly IErrorHandlerChargePoint _errorHandler;

        public ExternalElectricMeterErrorDelegate(IErrorHandlerChargePoint errorHandler)
        {
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// The relation, error and identifier are forwarded unchanged to the handler's external
        /// meter error method.
        /// </summary>
        public void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, ushort externalElectricMeterSpecificIdentifier)
        {
            _errorHandler.SetExternalElectricMeterError(relation, error, externalElectricMeterSpecificIdentifier);
        }

        public void SetError(FunctionUnspecificErrors error)
        {
            // Only NotReachable and ComponentSpecificError have a handler counterpart; any other
            // value throws ArgumentOutOfRangeException.
            switch (error)
            {
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandler.SetExternalElectricMeterNotReachableError();
                    break;
                case FunctionUnspecificErrors.ComponentSpecificError:
                    _errorHandler.SetExternalElectricMeterSpecificError();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Mirrors SetError case by case, so each error kind that can be set here can also be
        /// cleared.
        /// </summary>
        public void UnsetError(FunctionUnspecificErrors error)
        {
            switch (error)
            {
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandler.UnsetExternalElectricMeterNotReachableError();
                    break;
                case FunctionUnspecificErrors.ComponentSpecificError:
                    _errorHandler.UnsetExternalElectricMeterSpecificError();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }
    }
}
