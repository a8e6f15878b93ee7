using HardwareComponents.Extensions;
using LoadManagementPv.Interfaces;

namespace LoadManagementPv;

/// <summary>
/// Allows a phase switch only while no ready consumer is already switching phases.
/// </summary>
public class PhaseSwitchLock : IPhaseSwitchLock
{
    /// <summary>
    /// Collection of all consumers that are able to block the phase switch
    /// </summary>
    public IEnumerable<IElectricalConsumer> Consumers;

    /// <summary>
    /// if one consumer requests a phase switch, no other consumer is allowed to do so
    /// </summary>
    public bool SwitchAllowed()
    {
        // Consumers must be set before calling; a consumer that is not ready never blocks.
        return Consumers.All(
            consumer => !consumer.NumberOfPhasesConsumer.IsSwitching() ||
                        !consumer.IsReady);
    }
}
