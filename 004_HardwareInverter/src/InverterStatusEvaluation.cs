using System;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using UnitValues;

namespace HardwareInverter;

/// <summary>
///     Object with evaluation methods for SunSpec inverter status
/// </summary>
public class InverterStatusEvaluation : IInverterStatusEvaluation
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="InverterStatusEvaluation" /> class.
    /// </summary>
    /// <param name="powerDistanceFromZero">The power distance from zero.</param>
    public InverterStatusEvaluation(PowerValue? powerDistanceFromZero = null)
    {
        // Default dead band of 1 W around zero separates charging and producing from idle.
        PowerDistanceFromZero = powerDistanceFromZero ?? new Watt(1);
    }

    /// <summary>
    ///     Gets the power distance from zero.
    /// </summary>
    /// <value>
    ///     The power distance from zero.
    /// </value>
    public PowerValue PowerDistanceFromZero { get; init; }
    
    /// <summary>
    ///     Evaluates the solar inverter's status.
    /// </summary>
    /// <param name="evaluatedStatus">The evaluated status of the inverter.</param>
    /// <param name="internalErrorState">State of the internal error.</param>
    /// <param name="powerValue">The power value.</param>
    /// <param name="currentStatus">The current inverter status.</param>
    /// <returns>
    ///     True if evaluation was successful
    /// </returns>
    public bool EvaluateSolarStatus(
        out InverterStatus evaluatedStatus,
        bool? internalErrorState, 
        PowerValue powerValue, 
        InverterStatus? currentStatus = null)
    {
        return EvaluateState(false, out evaluatedStatus, internalErrorState, powerValue, currentStatus);
    }

    /// <summary>
    ///     Evaluates the battery's status .
    /// </summary>
    /// <param name="evaluatedStatus">The evaluated status of the inverter.</param>
    /// <param name="internalErrorState">State of the internal error.</param>
    /// <param name="powerValue">The power value.</param>
    /// <param name="currentStatus">The current inverter status.</param>
    /// <returns>
    ///     True if evaluation was successful
    /// </returns>
    public bool EvaluateBatteryStatus(
        out InverterStatus evaluatedStatus,
        bool? internalErrorState,
        PowerValue powerValue,
        InverterStatus? currentStatus = null)
    {
        return EvaluateState(true, out evaluatedStatus, internalErrorState, powerValue, currentStatus);
    }
    
    /// <summary>
    /// Order of checks: fault wins over everything, then missing power gives Unknown, then the sign
    /// of the power. E.g. with the 1 W band, -50 W on a battery gives OperatingCharging, 50 W gives
    /// OperatingFeedIn, and 0.5 W gives Available.
    /// </summary>
    private bool EvaluateState(bool isBatteryStatus, out InverterStatus evaluatedStatus, bool? internalErrorState, PowerValue powerValue, InverterStatus? currentStatus = null)
    {
        evaluatedStatus = InverterStatus.Unknown;
        // Fails only when all three inputs are null; the callers always pass a non-null status, so
        // from them it never fails.
        if (!IsEvaluationPossible(internalErrorState, powerValue, currentStatus))
        {
            return false;
        }
        
        if (EvaluateError(internalErrorState, currentStatus))
        {
            evaluatedStatus = InverterStatus.Fault;
            return true;
        }

        if (powerValue == null || powerValue.IsNaN)
        {
            evaluatedStatus = InverterStatus.Unknown;
            return true;
        }

        // Negative power means charging only for a battery; a negative solar value falls through
        // to Available.
        if (isBatteryStatus && powerValue.IsNegative(PowerDistanceFromZero))
        {
            evaluatedStatus = InverterStatus.OperatingCharging;
            return true;
        }

        evaluatedStatus = powerValue.IsPositive(PowerDistanceFromZero) ? InverterStatus.OperatingFeedIn : InverterStatus.Available;
        return true;
    }

    private bool IsEvaluationPossible(bool? internalErrorState, PowerValue powerValue, InverterStatus? currentStatus)
    {
        return internalErrorState != null ||
               powerValue != null ||
               currentStatus != null;
    }

    private bool EvaluateError(bool? internalErrorState, InverterStatus? currentStatus)
    {
        // Either a set internal error flag or a reported Fault status counts as a fault.
        return (internalErrorState != null && internalErrorState.Value != false) ||
               (currentStatus != null && currentStatus.Value == InverterStatus.Fault);
    }
}
