using System.Diagnostics.CodeAnalysis;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Extensions;
using HardwareComponentsShared.DataTypes;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;
using LoadManagementPv.Helpers;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using UnitValues;

namespace LoadManagementPv.LayerManagement.Layer;

/// <summary>
/// A generic power management algorithm which tries always one power level above the required minimal power level,
/// but doesn't exceeds the maximal power level.
/// In addition is has an emergency function to avoid over current in the main fuse.
/// </summary>
public class PowerLayerMin : AbstractLmLayer
{
	public PowerLayerMin(LayerType layerType, ILmLayer next, CurrentValue maxImbalance) : base(layerType, next, maxImbalance)
	{
	}

	/// <summary>
	/// The new reservation current of the interrupted consumer.
	///
	/// <para>
	/// The min current is always present, but can be switched off it the consumer is interrupted
	/// (see <see cref="PowerLayerMin.Increase" />), hence the card electronics isn't enough powered up.<br />
	/// Because the PWM signal remaining during the interruption, the consumer can be restarted without a
	/// new handshake with the card electronics.<br />
	/// The handshake is only necessary if the card electronics are not supplied with electric power.
	///  </para>
	/// </summary>
	/// <param name="consumer">The affected consumer.</param>
	/// <returns>Reservation value of the interrupted consumer or zero if not (yet) interrupted.</returns>
	protected override CurrentValue GetReservationCurrent(ILoadManagementConsumer consumer)
	{
		// This is a safety net to avoid asymmetric behavior during charging start
		// and concurrent reduce of higher current (with lower priority).
		if (consumer.SetpointCurrent.IsZero || consumer.IsInterrupted())
			return consumer.CurrentLimits.Min;

		// A consumer charging between zero and its minimum reserves only the gap, e.g. a 6 A
		// minimum at a 4 A setpoint reserves 2 A.
		return consumer.HasSetpointBelowMin()
			       ? consumer.CurrentLimits.Min - consumer.SetpointCurrent
			       : CurrentValue.CurrentZero;
	}

	/// <summary>
	/// Only consumers still below their minimum or interrupted take part in this layer's increase
	/// step.
	/// </summary>
	protected override bool ReadyToBeUsedInIncreaseStep(ILoadManagementConsumer c)
	{
		return c.HasSetpointBelowMin() || c.IsInterrupted();
	}

	/// <summary>
	/// Every house phase the car uses must have at least the increase step left, so a single-phase
	/// car needs room on one phase only.
	/// </summary>
	protected override bool CanIncrease(ILoadManagementConsumer c, LmControlUnit availCurrent)
		=> ReadyToBeUsedInIncreaseStep(c)
		   && ThreePhaseHelper.CheckForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation,
			   availCurrent.CurrentForPowerLayers, currentValue => currentValue >= GetIncreaseStep(c));

	/// <summary>
	/// Phase switching runs first so that the current it frees or uses is already in the value the
	/// base increase divides up.
	/// </summary>
	protected override LmControlUnit Increase(LmControlUnit value)
	{
		value = IncreasePhases(value);
		value = base.Increase(value);


		return value;
	}


	/// <summary>
	/// Switches at most one single-phase consumer to three phases per call and returns at once when
	/// a switch is applied or busy, so only one switch is in flight at a time.
	/// </summary>
	protected virtual LmControlUnit IncreasePhases(LmControlUnit value)
	{
		foreach (var c in this.ElectricalConsumers.Where(c =>
			         c.NumberOfPhasesConsumer == SelectablePhasesState.SinglePhase
			         && c.PhaseSwitchingPossible))
		{
			var oldCurrent = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P1, c.PhaseRotation, c.SetpointCurrent);

			var currentState = c.SetNumberOfPhasesConsumer(SelectablePhases.ThreePhase, true);
			// ReSharper disable once ConvertSwitchStatementToSwitchExpression
			switch (currentState)
			{
				case ILoadManagementConsumer.PhaseSwitchReturn.OK:
					var newCurrent = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P3, c.PhaseRotation,
						c.CurrentLimits.Min);
					// Old minus new books the change: a 6 A single-phase setpoint and a 6 A
					// minimum on three phases give 0 A on the first active phase and -6 A on the
					// other two.
					var delta = oldCurrent - newCurrent;
					return value + delta.ToLmControlUnit();

				case ILoadManagementConsumer.PhaseSwitchReturn.Busy:
					return value;
			}
		}

		return value;
	}

	/// <summary>
	/// This layer never lowers consumers to their minimum; it only interrupts them in Decrease and
	/// ReduceImbalance.
	/// </summary>
	protected override ThreePhaseCurrent ReduceToMin(IEnumerable<ILoadManagementConsumer> consumers)
		=> ThreePhaseCurrent.ThreePhaseCurrentZero;

	protected override IList<ILoadManagementConsumer> ConsumersCanBeIncreased(
		[SuppressMessage("ReSharper", "UnusedParameter.Local")]
		IList<ILoadManagementConsumer> consumersAlreadyCharging, LmControlUnit availCurrent)
		=> ConsumersToBeIncreased();

	/// <summary>
	/// An interrupted consumer counts as drawing nothing, so it needs its whole minimum back rather
	/// than only the gap to its setpoint.
	/// </summary>
	protected override CurrentValue GetIncreaseStep(ILoadManagementConsumer c)
	{
		var currentSetpoint = c.IsInterrupted() ? CurrentValue.CurrentZero : c.SetpointCurrent;
		return c.CurrentLimits.Min - currentSetpoint;
	}

	protected override bool IncreaseConsumer(ILoadManagementConsumer c)
	{
		// Only a consumer whose interruption was actually lifted is given a new setpoint.
		var interruptionLifted = c.DeactivateInterruption();
		if (!interruptionLifted)
			return false;

		c.SetpointCurrent = c.CurrentLimits.Min; // For a new set point of an intact PWM signal
		return true;
	}

	/// <summary>
	/// Margins above which an overload or an imbalance counts as high and is passed on to
	/// ActivateInterruption.
	/// </summary>
	private static readonly OverCurrentConfig CurrentTolerance =
		new(new Ampere(5), new Ampere(5));

	private record OverCurrentConfig(CurrentValue OverCurrentTolerance, CurrentValue ImbalanceTolerance);

	/// <summary>
	/// Interrupts the consumer and returns the current that this frees, or zero if the interruption
	/// was not applied.
	/// </summary>
	protected static ThreePhaseCurrent ReduceCurrent(ILoadManagementConsumer c, bool highOverCurrent)
	{
		if (!c.ActivateInterruption(highOverCurrent))
			return ThreePhaseCurrent.ThreePhaseCurrentZero;

		var oldCurrents = c.HasMeasuredCurrent ? c.MeasuredCurrent : ThreePhaseCurrent.ThreePhaseCurrentZero;
		var newCurrents = ThreePhaseHelper.CreateForActivePhases(
			c.NumberOfPhasesConsumer.AssumeSwitchingAsCompleted().ToNumberOfPhases(), c.PhaseRotation,
			c.CurrentLimits.Min);
		// Each phase is capped at the minimum on the phases the consumer will use, so the freed
		// amount is never more than it drew, e.g. a 10 A reading on a 6 A minimum frees 6 A.
		return new ThreePhaseCurrent(
			CurrentValue.Min(oldCurrents.L1, newCurrents.L1),
			CurrentValue.Min(oldCurrents.L2, newCurrents.L2),
			CurrentValue.Min(oldCurrents.L3, newCurrents.L3)
		);
	}

	/// <summary>
	///
	/// Aspects: <br />
	/// 1. Interrupt or reduce consumers to their minimum.<br />
	/// 2. Avoid higher decreases than necessary.
	/// </summary>
	protected override LmControlUnit Decrease(LmControlUnit value, bool force)
	{
		// The budget is negative on a phase only when that phase is overloaded, so with no
		// negative phase nothing is interrupted.
		if (!value.CurrentForPowerLayers.IsAnyPhaseNegative())
			// Nothing to do
			return LmControlUnit.LmControlUnitZero;

		// The consumers are walked in reverse so the ones at the end of the list are interrupted
		// first.
		var notInterruptedReversed = this.ElectricalConsumers.Reverse();

		var freedCurrent = TryAvoidOvercurrent(ref value, notInterruptedReversed);

		return freedCurrent.ToLmControlUnit();
	}

	private static ThreePhaseCurrent TryAvoidOvercurrent(ref LmControlUnit value,
		IEnumerable<ILoadManagementConsumer> notInterruptedReversed)
	{
		var freedCurrent = ThreePhaseCurrent.ThreePhaseCurrentZero;

		foreach (var c in notInterruptedReversed)
		{
			// Stops as soon as no phase is overloaded, so no more consumers are interrupted than
			// needed.
			if (!value.CurrentForPowerLayers.IsAnyPhaseNegative())
				break; // Till now tests are OK

			// A consumer whose phases are all within budget cannot relieve the overloaded phase
			// and is skipped.
			var consumerNotExceedCurrentMax = ThreePhaseHelper.CheckForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation,
				value.CurrentForPowerLayers,
				currentValue => !currentValue.IsNegative());
			if (consumerNotExceedCurrentMax)
				continue;

			var overCurrentMax = CurrentValue.CurrentZero - CurrentTolerance.OverCurrentTolerance;

			// All three phases are checked here: any phase more than 5 A over makes the overload
			// high.
			var hugeOverCurrent = !ThreePhaseHelper.CheckForActivePhases(NumberOfPhases.P3, PhaseRotation.HouseL1AndChargerL1,
				value.CurrentForPowerLayers,
				current => current >= overCurrentMax);

			var reduction = ReduceCurrent(c, hugeOverCurrent);

			value += reduction.ToLmControlUnit();
			freedCurrent += reduction;
		}

		return freedCurrent;
	}

	protected override LmControlUnit ReduceImbalance(LmControlUnit value)
	{
		if (!HasImbalance(value))
			return LmControlUnit.LmControlUnitZero;

		var freedCurrent = ThreePhaseCurrent.ThreePhaseCurrentZero;
		var maybeMoreWorkTodo = true;

		// The non-short-circuit '&' still stops the loop once a full pass has freed nothing, so
		// consumers that cannot be interrupted do not cause an endless loop.
		while (HasImbalance(value) & maybeMoreWorkTodo)
		{
			maybeMoreWorkTodo = false;
			// Only charging consumers at or below their minimum are candidates, and only those on
			// phases that would lower the imbalance.
			this.ElectricalConsumers
				.Where(c => c.IsCharging() && !c.HasSetpointAboveMin() &&
				            c.CanHelpToReduceImbalance(value.CurrentForPowerLayers))
				.Reverse()
				.TakeWhile(_ => HasImbalance(value))
				.ForEach(c =>
				{
					// The imbalance counts as high when it exceeds the limit by more than 5 A.
					var highOverCurrent = value.CurrentForPowerLayers.GetImbalance() >
					                      this.MaxImbalance + CurrentTolerance.ImbalanceTolerance;
					var reduction = ReduceCurrent(c, highOverCurrent);
					if (reduction != ThreePhaseCurrent.ThreePhaseCurrentZero)
						maybeMoreWorkTodo = true;
					value.CurrentForPowerLayers += reduction;
					freedCurrent += reduction;
				});
		}

		return freedCurrent.ToLmControlUnit();
	}
}
