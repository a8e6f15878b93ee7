/*
 * Applies a check or a transform only to the house phases a consumer occupies, given its phase
 * count and rotation, or builds a current that holds one value on those phases. Each method gets
 * the occupied phases from ActiveHousePhases, which throws for unknown rotations or counts. Phases
 * outside that set are ignored by the check and set to zero in the built currents.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using UnitValues;
using HardwareComponentsShared.DataTypes;
using LoadManagementPv.Extensions;
using LoadManagementPv.Enums;

namespace LoadManagementPv.Helpers;

public static class ThreePhaseHelper
{
	/// <summary>
	/// Removing the active phases from this full set leaves the phases to fill with zero.
	/// </summary>
	private static readonly List<Phase> AllPhases = new() { Phase.L1, Phase.L2, Phase.L3 };


	public delegate bool CheckThis(CurrentValue value);
	/// <summary>
	/// True only if checkThis holds on every active phase. The non-short-circuit &amp; still calls
	/// checkThis after a failure. Example: P1 with HouseL2AndChargerL1 tests only L2.
	/// </summary>
	public static bool CheckForActivePhases(NumberOfPhases numberUsedPhases, PhaseRotation rotation,
		ThreePhaseCurrent referenceCurrent, CheckThis checkThis) =>
		rotation.ActiveHousePhases(numberUsedPhases)
			.Aggregate(true,
				(current, activePhase) => current & checkThis(referenceCurrent.PhaseValue(activePhase)));


	public delegate CurrentValue TransformPhaseValue(CurrentValue value);
	public static ThreePhaseCurrent DoForActivePhases(NumberOfPhases numberUsedPhases, PhaseRotation rotation,
		ThreePhaseCurrent referenceCurrent, TransformPhaseValue transformPhaseValue)
	{
		// Turned into a list once because it is enumerated twice, first to fill the values and
		// then by Except.
		var activePhases = rotation.ActiveHousePhases(numberUsedPhases).ToList();
		// Keyed by phase, so each of L1, L2 and L3 is added exactly once. Add would throw on a
		// duplicate key, and the Except below prevents one.
		var transformedCurrents = new SortedList<Phase, CurrentValue>(3);
		foreach (var activePhase in activePhases)
			transformedCurrents.Add(activePhase,
				transformPhaseValue(referenceCurrent.PhaseValue(activePhase)));

		foreach (var inActivePhase in AllPhases.Except(activePhases))
			transformedCurrents.Add(inActivePhase, CurrentValue.CurrentZero);

		// Example: P2 with HouseL3AndChargerL1 makes L3 and L1 active, giving (f(L1), 0, f(L3)).
		return new ThreePhaseCurrent(
			transformedCurrents[Phase.L1],
			transformedCurrents[Phase.L2],
			transformedCurrents[Phase.L3]
		);
	}

	public static ThreePhaseCurrent CreateForActivePhases(NumberOfPhases numberUsedPhases, PhaseRotation rotation,
		CurrentValue phaseValue)
	{
		var activePhases = rotation.ActiveHousePhases(numberUsedPhases).ToList();
		var transformedCurrents = new SortedList<Phase, CurrentValue>(3);
		foreach (var activePhase in activePhases)
			transformedCurrents.Add(activePhase, phaseValue);

		foreach (var inActivePhase in AllPhases.Except(activePhases))
			transformedCurrents.Add(inActivePhase, CurrentValue.CurrentZero);

		// Example: P1 with HouseL2AndChargerL1 and 6 A gives (0, 6 A, 0), and P3 gives 6 A on
		// every phase.
		return new ThreePhaseCurrent(
			transformedCurrents[Phase.L1],
			transformedCurrents[Phase.L2],
			transformedCurrents[Phase.L3]
		);
	}
}
