/*
 * Current control for a layer: increase by an LmControlUnit, or decrease current or imbalance and
 * get an LmControlUnit back.
 */
namespace LoadManagementPv.Interfaces;

using Structs;

public interface ILmLayerControl
{
    void IncreaseCurrent(LmControlUnit value);

    LmControlUnit DecreaseCurrent(LmControlUnit value, bool force = false);

    LmControlUnit DecreaseImbalance(LmControlUnit value);

    void Trigger();
}
