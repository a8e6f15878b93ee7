/*
 * Maps a phase setting to a phase count: SinglePhase gives P1 and every other value gives P3,
 * never P2.
 */
using HardwareComponents.ChargePoints;
using LoadManagementPv.Enums;

namespace LoadManagementPv.Extensions;

public static class SelectablePhasesExtensions
{
	public static NumberOfPhases ToNumberOfPhases(this SelectablePhases phases)
	{
		return phases == SelectablePhases.SinglePhase
			       ? NumberOfPhases.P1
			       : NumberOfPhases.P3;
	}
}
