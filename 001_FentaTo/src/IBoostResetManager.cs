/*
 * Manages boost state. Callers register a BoostAction, switch the state directly, or pass in
 * car-connection and charging-completed events as handlers.
 */
using HardwareComponents.Events.ChargePoints;
using FentaTo.Events;

namespace FentaTo
{
    public interface IBoostResetManager
    {
        void SetBoostStateAction(BoostAction action);
        void OnCarConnection(object sender, CarConnectionEventArgs carConnection);
        void OnChargingCompletedState(object sender, ChargingCompletedStateEventArgs chargingCompletedState);
        void SwitchBoostState(BoostState boost);

        public delegate void BoostAction(BoostState state, bool refreshPersistence);
    }
}
