/*
 * Keeps the set of currently active core and meter errors: the charge point and the meter call
 * SetError and UnsetError, tests call IsActive from their own thread, and every access locks the
 * set.
 */
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Interfaces;
using CoreErrors = ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors;
using MeterErrors = ErrorHandler.Errors.ExternalElectricMeter.FunctionUnspecificErrors;

namespace HardwareComponents.Tests;

/// <summary>Records which charge point and meter errors are active.</summary>
internal sealed class ErrorRecorder : IChargePointCoreErrorDelegate, IExternalElectricMeterErrorDelegate
{
    private readonly HashSet<object> _active = new();

    public bool IsActive(object error)
    {
        lock (_active) return _active.Contains(error);
    }

    /// <summary>
    /// Function-specific errors are not recorded, so IsActive never reports them.
    /// </summary>
    public void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, ushort specificIdentifier)
    {
    }

    public void SetError(CoreErrors error) => Change(error, true);
    public void UnsetError(CoreErrors error) => Change(error, false);
    public void SetError(MeterErrors error) => Change(error, true);
    public void UnsetError(MeterErrors error) => Change(error, false);

    /// <summary>
    /// Setting an error that is already active, or clearing one that is absent, leaves the set
    /// unchanged.
    /// </summary>
    private void Change(object error, bool active)
    {
        lock (_active)
        {
            if (active) _active.Add(error);
            else _active.Remove(error);
        }
    }
}
