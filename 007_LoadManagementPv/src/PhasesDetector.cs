/*
 * Counts the phases that carry charging current, using a sticky per-phase flag so a phase, once
 * counted, stays counted until Reset. Reading Phases updates that memory as a side effect.
 */
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using UnitValues;

namespace LoadManagementPv;

/// <summary>
///     Calculate the number of phases of ECar charging
/// </summary>
public class PhasesDetector : IPhasesDetector
{
    /// <summary>
    /// Margin passed to IsPositive to decide whether a phase carries current.
    /// </summary>
    private static readonly CurrentValue Epsilon = new Ampere(0.5);

    private LastPhases _lastState;

    public CurrentValue CurrentL1 { get; set; } = CurrentValue.CurrentZero;
    public CurrentValue CurrentL2 { get; set; } = CurrentValue.CurrentZero;
    public CurrentValue CurrentL3 { get; set; } = CurrentValue.CurrentZero;

    public void Reset()
    {
        CurrentL1 = CurrentValue.CurrentZero;
        CurrentL2 = CurrentValue.CurrentZero;
        CurrentL3 = CurrentValue.CurrentZero;
        _lastState = default;
    }

    /// <summary>
    ///     Evaluates the amount of phase using all three phases with at least 0.5A charging current
    /// </summary>
    public NumberOfPhases Phases {
        get {
            int nrPhases = 0;
            
            // Example: L1 6 A, L2 0.2 A, L3 0 A gives P1; if L2 later reaches 7 A it becomes P2
            // and stays P2 after L2 drops again.
            if (CurrentL3.IsPositive(Epsilon) || _lastState.HasFlag(LastPhases.P3)) {
                nrPhases++;
                _lastState |= LastPhases.P3;
            }
            
            if (CurrentL2.IsPositive(Epsilon) || _lastState.HasFlag(LastPhases.P2)) {
                nrPhases++;
                _lastState |= LastPhases.P2;
            }
            
            if (CurrentL1.IsPositive(Epsilon) || _lastState.HasFlag(LastPhases.P1)) {
                nrPhases++;
                _lastState |= LastPhases.P1;
            }

            // No counted phase, as right after Reset with zero currents, maps to P3.
            return nrPhases switch {
                1 => NumberOfPhases.P1,
                2 => NumberOfPhases.P2,
                3 => NumberOfPhases.P3,
                _ => NumberOfPhases.P3
            };
        }
    }

    [Flags]
    private enum LastPhases {
        P1 = 1 << 0,
        P2 = 1 << 1,
        P3 = 1 << 2,
    }
}
