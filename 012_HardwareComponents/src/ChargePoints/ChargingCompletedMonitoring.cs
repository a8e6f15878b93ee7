using System;
using System.Diagnostics;
using log4net;
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    /// <summary>
    /// Charging counts as completed once a car that has charged keeps every phase current below the
    /// threshold for the configured duration. It is reset when the current rises again or the car leaves.
    /// </summary>
    public class ChargingCompletedMonitoring
    {
        private readonly ILog _logger;
        private readonly CurrentValue _threshold;
        private readonly TimeSpan _duration;
        private readonly Stopwatch _belowThreshold = new();
        private bool _hasCharged;

        public ChargingCompletedMonitoring(CurrentValue threshold, TimeSpan duration, uint slot)
        {
            _logger = LogManager.GetLogger(GetType().FullName + $"[{slot}]");
            _threshold = threshold;
            _duration = duration;
        }

        public ChargingCompletedState State { get; private set; } = ChargingCompletedState.NotChargingCompleted;

        /// <summary>Feeds one measurement: the highest phase current and whether a car is connected.</summary>
        public ChargingCompletedState Update(CurrentValue maxPhaseCurrent, bool carConnected)
        {
            if (!carConnected || maxPhaseCurrent >= _threshold)
            {
                _hasCharged = carConnected;
                _belowThreshold.Reset();
                State = ChargingCompletedState.NotChargingCompleted;
            }
            else if (_hasCharged)
            {
                _belowThreshold.Start();
                if (State != ChargingCompletedState.ChargingCompleted && _belowThreshold.Elapsed >= _duration)
                {
                    _logger.Info($"Current below {_threshold} for {_duration}: charging completed.");
                    State = ChargingCompletedState.ChargingCompleted;
                }
            }

            return State;
        }
    }
}
