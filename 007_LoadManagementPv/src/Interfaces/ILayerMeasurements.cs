/*
 * Exposes a discrete timer for maximum grid consumption.
 */
namespace LoadManagementPv.Interfaces;

using Schedulers;

public interface ILayerMeasurements
{
    IDiscreteTimer MaxGridConsumptionTimer { get; }
}
