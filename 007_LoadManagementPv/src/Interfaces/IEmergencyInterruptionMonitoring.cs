/*
 * Takes load management errors and step signals, and gives back the interruption state to use in
 * an emergency.
 */
namespace LoadManagementPv.Interfaces;

using HardwareComponents.ChargePoints;

using LoadManagementPv.Structs;

public interface IEmergencyInterruptionMonitoring
{
    void SignalLoadManagementError(LoadManagementError error);

    void SignalNextStep();

    InterruptionState EmergencyInterruption();
}
