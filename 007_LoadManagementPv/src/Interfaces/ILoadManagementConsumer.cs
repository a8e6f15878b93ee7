/*
 * Extends the electrical consumer with reserved current, interruption control, start and stop
 * timer overrides and phase switching; the bool results and PhaseSwitchReturn report the outcome.
 */
namespace LoadManagementPv.Interfaces;

using HardwareComponents.ChargePoints;

public interface ILoadManagementConsumer : IElectricalConsumer
{
    /// <summary>
    /// Result of a phase switch request: OK, or BlockedByTimer, Busy or Invalid.
    /// </summary>
    public enum PhaseSwitchReturn
    {
        OK = 0,
        BlockedByTimer = 1,
        Busy = 2,
        Invalid = 3,
    }

    ThreePhaseCurrent ReservedCurrent { get; }

    bool ActivateInterruption(bool force = false);

    bool DeactivateInterruption();

    void SkipStartTimer();

    void ResetStopTimer();

    PhaseSwitchReturn SetNumberOfPhasesConsumer(SelectablePhases phases, bool force = false);
}
