/*
 * Reads one phase value out of a three-phase current, and packs a three-phase current into an
 * LmControlUnit.
 */
using System.Diagnostics.CodeAnalysis;
using HardwareComponentsShared.DataTypes;
using LoadManagementPv.Structs;
using UnitValues;

namespace LoadManagementPv.Extensions;

public static class ThreePhaseCurrentExtensions
{
	/// <summary>
	/// Any value other than L1, L2 or L3 throws ArgumentOutOfRangeException.
	/// </summary>
	public static CurrentValue PhaseValue(this ThreePhaseCurrent currents, Phase phase)
	{
		return phase switch
		{
			Phase.L1           => currents.L1,
			Phase.L2           => currents.L2,
			Phase.L3           => currents.L3,
			_                  => throw new ArgumentOutOfRangeException(nameof(phase), phase, null)
		};
	}

	/// <summary>
	/// Power layers get the per-phase currents, while eco layers get only the Balance of the same
	/// currents.
	/// </summary>
	public static LmControlUnit ToLmControlUnit(this ThreePhaseCurrent currents) =>
		new()
		{
			CurrentForPowerLayers = currents,
			CurrentSumForEcoLayers = currents.Balance
		};
}
