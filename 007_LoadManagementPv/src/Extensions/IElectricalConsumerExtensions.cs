/*
 * Predicates and one mutation over a consumer's setpoint, current limits, interruption state and
 * phase setup, used to decide whether a consumer may be raised, cut to its minimum or used to
 * rebalance the phases. Most of them compare SetpointCurrent with CurrentLimits or
 * OldSetpointCurrent. ReduceSetpointToMin is the only method here that writes state.
 */
using HardwareComponents.ChargePoints;
using HardwareComponents.Extensions;
using HardwareComponentsShared.DataTypes;
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using UnitValues;

namespace LoadManagementPv.Extensions;

internal static class IElectricalConsumerExtensions
{
	/// <summary>
	/// Only InterruptionState.Interrupted counts as interrupted.
	/// </summary>
	public static bool IsInterrupted(this IElectricalConsumer consumer)
	{
		return consumer.Interruption == InterruptionState.Interrupted;
	}


	public static bool HasSetpointBelowMin(this IElectricalConsumer consumer)
	{
		return consumer.SetpointCurrent < consumer.CurrentLimits.Min;
	}


	public static bool HasSetpointAboveMin(this IElectricalConsumer consumer)
	{
		return consumer.SetpointCurrent > consumer.CurrentLimits.Min;
	}


	public static bool HasSetpointMin(this IElectricalConsumer consumer)
	{
		return consumer.SetpointCurrent == consumer.CurrentLimits.Min;
	}


	public static bool HasSetpointMax(this IElectricalConsumer consumer)
	{
		// Unlike the minimum checks this uses >=, so a setpoint above Max also counts as being at
		// the maximum.
		return consumer.SetpointCurrent >= consumer.CurrentLimits.Max;
	}


	public static bool HasIncreasedSetpoint(this IElectricalConsumer consumer)
	{
		return consumer.SetpointCurrent > consumer.OldSetpointCurrent;
	}


	public static bool CanIncreaseSetpoint(this IElectricalConsumer consumer)
	{
		// False once the setpoint has reached Max, or is already higher than OldSetpointCurrent.
		return !consumer.HasSetpointMax() && !consumer.HasIncreasedSetpoint();
	}


	public static bool SetpointEquals(this IElectricalConsumer consumer, CurrentValue value)
	{
		return consumer.SetpointCurrent == value;
	}


	public static CurrentValue ReduceSetpointToMin(this IElectricalConsumer consumer)
	{
		// The result is the current freed by lowering the setpoint to Min. Example: a setpoint of
		// 16 A with Min 6 A gives a delta of 10 A, and the setpoint becomes 6 A. With a setpoint
		// of 4 A the delta is negative, so zero is returned and the setpoint stays as it is.
		var delta = consumer.SetpointCurrent - consumer.CurrentLimits.Min;

		if (delta.IsNegative())
			return CurrentValue.CurrentZero;

		consumer.SetpointCurrent = consumer.CurrentLimits.Min;

		return delta;
	}


	public static bool IsCharging(this IElectricalConsumer consumer)
	{
		// Needs the explicit NotInterrupted state and a positive setpoint, so a zero setpoint does
		// not count as charging.
		return consumer.Interruption == InterruptionState.NotInterrupted
		       && consumer.SetpointCurrent > CurrentValue.CurrentZero;
	}


	public static bool CanHelpToReduceImbalance(this IElectricalConsumer consumer, ThreePhaseCurrent currents)
	{
		var lowPhases = currents.GetLowestPhases();
		var highPhases = currents.GetHighestPhases();
		var rotation = consumer.PhaseRotation;
		// Without a measured current the consumer is treated as single-phase, whatever
		// NumberOfPhasesCar says.
		var numberOfPhases = consumer.HasMeasuredCurrent ? consumer.NumberOfPhasesCar : NumberOfPhases.P1;

		// Three-phase consumers never qualify. A two-phase consumer qualifies when the phase it
		// leaves unused is among the highest: L3, L1 or L2 for house rotations L1, L2 and L3,
		// matching ActiveHousePhases. A single-phase consumer qualifies when its only phase, L1,
		// L2 or L3, is among the lowest. Other rotations or phase counts give false.
		return numberOfPhases switch
		{
			NumberOfPhases.P3 => false,
			NumberOfPhases.P2 => rotation switch
			{
				PhaseRotation.HouseL1AndChargerL1 => highPhases.Contains(Phase.L3),
				PhaseRotation.HouseL2AndChargerL1 => highPhases.Contains(Phase.L1),
				PhaseRotation.HouseL3AndChargerL1 => highPhases.Contains(Phase.L2),
				var _                             => false
			},
			NumberOfPhases.P1 => rotation switch
			{
				PhaseRotation.HouseL1AndChargerL1 => lowPhases.Contains(Phase.L1),
				PhaseRotation.HouseL2AndChargerL1 => lowPhases.Contains(Phase.L2),
				PhaseRotation.HouseL3AndChargerL1 => lowPhases.Contains(Phase.L3),
				var _                             => false
			},
			var _ => false
		};
	}


	/// <summary>
	/// True while the consumer's selectable phase state reports that a switch is in progress.
	/// </summary>
	public static bool DuringPhaseSwitch(this IElectricalConsumer consumer) => consumer.NumberOfPhasesConsumer.IsSwitching();
}
