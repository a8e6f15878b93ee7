/*
 * Contract for a controllable electrical consumer as load management sees it: its slot and sort
 * order, phase layout and switching, current limits and setpoints, measured and live currents,
 * session energy and interruption states. Push is asynchronous and Pull is synchronous, and the
 * consumer is disposable.
 */
namespace LoadManagementPv.Interfaces;

using System;
using System.Threading.Tasks;

using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;

using HardwareComponentsShared.DataTypes;

using UnitValues;

public interface IElectricalConsumer : IDisposable
{
    Task Push();

    void Pull();

    SlotNumber Slot { get; }

    /// <summary>
    /// Order is the key that ByOrder sorts consumers by, in ascending order.
    /// </summary>
    uint Order { get; }

    PhaseRotation PhaseRotation { get; }

    SelectablePhases MaxNumberOfPhases { get; }

    bool PhaseSwitchingPossible { get; }

    CurrentLimits CurrentLimits { get; }

    CurrentValue SetpointCurrent { get; set; }

    /// <summary>
    /// The earlier setpoint, held next to the settable SetpointCurrent.
    /// </summary>
    CurrentValue OldSetpointCurrent { get; }

    bool HasMeasuredCurrent { get; }
    ThreePhaseCurrent MeasuredCurrent { get; }

    ThreePhaseCurrent LiveMeasuredCurrent { get; }

    EnergyValue ChargedEnergySession { get; }

    SelectablePhasesState NumberOfPhasesConsumer { get; set; }

    Enums.NumberOfPhases NumberOfPhasesCar { get; }

    bool IsReady { get; }

    /// <summary>
    /// Interruption has a setter, while EmergencyInterruption is read-only here and changes only
    /// through the async SetEmergencyInterruption.
    /// </summary>
    InterruptionState Interruption { get; set; }
    InterruptionState OldInterruption { get; }
    InterruptionState EmergencyInterruption { get; }

    Task SetEmergencyInterruption(InterruptionState state);

    void PeakConsumer(bool active);
}
