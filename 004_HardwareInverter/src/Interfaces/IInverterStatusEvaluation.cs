/*
 * Derives a solar or battery InverterStatus from an optional internal error flag, a power reading
 * and, optionally, the current status, with PowerDistanceFromZero as a power threshold used by the
 * evaluation.
 */
using HardwareInverter.DataTypes;
using UnitValues;

namespace HardwareInverter.Interfaces;

/// <summary>
///     Defines an interface to evaluate inverter status values.
/// </summary>
public interface IInverterStatusEvaluation
{
    PowerValue PowerDistanceFromZero { get; init; }

    bool EvaluateSolarStatus(
        out InverterStatus evaluatedStatus,
        bool? internalErrorState,
        PowerValue powerValue,
        InverterStatus? currentStatus = null);

    bool EvaluateBatteryStatus(
        out InverterStatus evaluatedStatus,
        bool? internalErrorState,
        PowerValue powerValue,
        InverterStatus? currentStatus = null);
}
