/*
 * Maps a charge point's phase-switching state to and from a phase count. The three switching
 * values count as switching, and a switch that is still under way is taken as already done when a
 * state is turned back into a count.
 */
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;

namespace HardwareComponents.Extensions
{
    public static class SelectablePhasesStateExtensions
    {
        /// <summary>
        /// The steady SinglePhase and ThreePhase states give false.
        /// </summary>
        public static bool IsSwitching(this SelectablePhasesState state)
            => state is SelectablePhasesState.Switching or SelectablePhasesState.SwitchingTo1P
                or SelectablePhasesState.SwitchingTo3P;

        /// <summary>A switch towards one phase counts as one phase; every other state as three.</summary>
        public static SelectablePhases AssumeSwitchingAsCompleted(this SelectablePhasesState state)
            => state is SelectablePhasesState.SinglePhase or SelectablePhasesState.SwitchingTo1P
                ? SelectablePhases.SinglePhase
                : SelectablePhases.ThreePhase;

        /// <summary>
        /// Any value other than SinglePhase gives the steady ThreePhase state. No value gives a
        /// switching state.
        /// </summary>
        public static SelectablePhasesState ToSelectablePhasesState(this SelectablePhases phases)
            => phases == SelectablePhases.SinglePhase ? SelectablePhasesState.SinglePhase : SelectablePhasesState.ThreePhase;
    }
}
