/*
 * Keeps one charge slot's boost state and turns it off when the car is unplugged or charging
 * completes. The two event handlers ignore a value that repeats the last one seen, so only a
 * change of connection or completion state can reset boost. Every state change, whether from an
 * event or from SwitchBoostState, goes through SendBoostState, which stores the state and then
 * calls the registered action. Automatic resets ask the action to refresh persistence, while
 * explicit switches do not.
 */
using FentaTo.Events;
using log4net;
using UnitValues;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;

namespace FentaTo
{
    /// <summary>
    ///     Handles the behaviour of the boost state in terms of car connection and charging completion
    /// </summary>
    public class BoostResetManager : IBoostResetManager
    {
        private readonly ILog _logger;

        /// <summary>
        /// Holds the last state passed to SendBoostState; the event handlers only reset when it is
        /// Active.
        /// </summary>
        private BoostState _boostState;
        /// <summary>
        /// Null until SetBoostStateAction runs; state changes before that are still stored but
        /// reach no one.
        /// </summary>
        private IBoostResetManager.BoostAction _boostStateAction;

        /// <summary>
        /// Null until the first event arrives, so the first value is never skipped as a repeat.
        /// </summary>
        private CarConnection? _lastCarConnection;
        private ChargingCompletedState? _lastCompletedState;

        public BoostResetManager(SlotNumber slot)
        {
            _logger = LogManager.GetLogger(typeof(BoostResetManager).FullName + "[" + slot + "]");
        }

        public void SetBoostStateAction(IBoostResetManager.BoostAction action)
        {
            _boostStateAction = action;
        }

        public void OnCarConnection(object a, CarConnectionEventArgs carConnection)
        {
            // A repeated value is dropped, e.g. two NoCarConnected events in a row deactivate
            // boost at most once.
            if (_lastCarConnection != null && _lastCarConnection == carConnection.Value) return;
            _lastCarConnection = carConnection.Value;

            // The last value is recorded before this filter, so a connect event re-arms the next
            // disconnect.
            if (carConnection.Value != CarConnection.NoCarConnected) return;

            if (_boostState != BoostState.Active) return;
            _logger.Info("No Car connected, deactivating boost state.");
            SendBoostState(BoostState.Inactive);
        }

        public void OnChargingCompletedState(object a, ChargingCompletedStateEventArgs chargingCompletedState)
        {
            if (_lastCompletedState != null && _lastCompletedState == chargingCompletedState.Value) return;
            _lastCompletedState = chargingCompletedState.Value;

            if (chargingCompletedState.Value != ChargingCompletedState.ChargingCompleted) return;

            if (_boostState != BoostState.Active) return;
            _logger.Info("Charging completed, deactivating boost state.");
            SendBoostState(BoostState.Inactive);
        }

        public void SwitchBoostState(BoostState boost)
        {
            _logger.Info("KNX " + (boost == BoostState.Active ? "" : "de") + "activates boost state.");

            // Passes false, unlike the automatic resets, which use the default true.
            SendBoostState(boost, false);
        }

        private void SendBoostState(BoostState boost, bool refreshPersistence = true)
        {
            _boostState = boost;
            _boostStateAction?.Invoke(boost, refreshPersistence);
        }
    }
}
