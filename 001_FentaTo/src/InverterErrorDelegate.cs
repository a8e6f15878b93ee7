/*
 * Passes inverter errors on to two optional handlers, one for the solar side and one for the
 * battery side. Either handler may be null, and each call goes through a null-conditional, so a
 * missing side is skipped rather than failing. Errors tied to a function go to both sides. Errors
 * not tied to a function go to the side they concern, or to both sides when they apply to the
 * inverter as a whole.
 */
using ErrorHandler.Errors.Inverter;
using ErrorHandler.Interfaces;
using System;
using ErrorHandler;
using ErrorHandler.Errors;

namespace FentaTo
{
    public class InverterErrorDelegate : IInverterErrorDelegate
    {
        private readonly IErrorHandlerInverter _errorHandlerSolar;

        private readonly IErrorHandlerInverter _errorHandlerBattery;

        public InverterErrorDelegate(IErrorHandlerInverter errorHandlerSolar,
            IErrorHandlerInverter errorHandlerBattery)
        {
            _errorHandlerSolar = errorHandlerSolar;

            _errorHandlerBattery = errorHandlerBattery;
        }

        /// <summary>
        /// The same relation, error and identifier reach both handlers, so a hybrid setup reports
        /// the fault on each side.
        /// </summary>
        public void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, ushort specificIdentifier)
        {
            _errorHandlerSolar?.SetInverterError(relation, error, specificIdentifier);
            _errorHandlerBattery?.SetInverterError(relation, error, specificIdentifier);
        }

        public void SetError(FunctionUnspecificErrors error)
        {
            // Solar-specific and battery-specific errors reach only their own handler.
            // WrongComponentFound and NotReachable reach both handlers. Any other value throws
            // ArgumentOutOfRangeException.
            switch (error)
            {
                case FunctionUnspecificErrors.SolarInverterSpecificError:
                    _errorHandlerSolar?.SetSolarInverterSpecificError();
                    break;
                case FunctionUnspecificErrors.BatteryInverterSpecificError:
                    _errorHandlerBattery?.SetBatteryInverterSpecificError();
                    break;
                case FunctionUnspecificErrors.WrongComponentFound:
                    _errorHandlerSolar?.SetWrongInverterError();
                    _errorHandlerBattery?.SetWrongInverterError();
                    break;
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandlerSolar?.SetInverterNotReachableError();
                    _errorHandlerBattery?.SetInverterNotReachableError();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Clears the same handler or handlers that SetError set for each error kind, so a set and
        /// a later unset always hit the same side.
        /// </summary>
        public void UnsetError(FunctionUnspecificErrors error)
        {
            switch (error)
            {
                case FunctionUnspecificErrors.SolarInverterSpecificError:
                    _errorHandlerSolar?.UnsetSolarInverterSpecificError();
                    break;
                case FunctionUnspecificErrors.BatteryInverterSpecificError:
                    _errorHandlerBattery?.UnsetBatteryInverterSpecificError();
                    break;
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandlerSolar?.UnsetInverterNotReachableError();
                    _errorHandlerBattery?.UnsetInverterNotReachableError();
                    break;
                case FunctionUnspecificErrors.WrongComponentFound:
                    _errorHandlerSolar?.UnsetWrongInverterError();
                    _errorHandlerBattery?.UnsetWrongInverterError();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }
    }
}
