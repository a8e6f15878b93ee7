using HardwareComponentsShared.DataTypes;
using LoadManagementPv.Enums;

namespace LoadManagementPv.Extensions;

public static class PhaseRotationExtensions
{
	/// <summary>
	/// Converts the rotation into the "active phases" used at home. <br />
	/// The order of the phases depends on the rotation direction <br />
	/// and the count of phases also used at home depend on the needed count for the EV charging.
	/// </summary>
	/// <param name="rotation">Rotation of the phases (not for single phases).</param>
	/// <param name="numberOfUsedPhases">How many phases for the EV charging should be used.</param>
	public static IEnumerable<Phase> ActiveHousePhases(this PhaseRotation rotation, NumberOfPhases numberOfUsedPhases)
	{
		// The rotation fixes which house phase the car's first phase lands on, e.g. one phase with
		// anticlockwise rotation uses L2.
		var activePhases = rotation switch
		{
			PhaseRotation.HouseL1AndChargerL1 => new List<Phase> { Phase.L1, Phase.L2, Phase.L3 },
			PhaseRotation.HouseL2AndChargerL1 => new List<Phase> { Phase.L2, Phase.L3, Phase.L1 },
			PhaseRotation.HouseL3AndChargerL1 => new List<Phase> { Phase.L3, Phase.L1, Phase.L2 },
			var _                             => throw new ArgumentOutOfRangeException(nameof(rotation), rotation, null)
		};
		// One or two phases take the first entries of the rotated order.
		var requestedPhases = numberOfUsedPhases switch
		{
			NumberOfPhases.P1 => activePhases.GetRange(0, 1),
			NumberOfPhases.P2 => activePhases.GetRange(0, 2),
			NumberOfPhases.P3 => activePhases,
			var _             => throw new ArgumentOutOfRangeException(nameof(numberOfUsedPhases), numberOfUsedPhases, null)
		};

		return requestedPhases;
	}
}
