using Schedulers;
using System;
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using HardwareComponents.ChargePoints;

namespace LoadManagementPv
{
    /// <summary>
    /// Monitors the occurrence of errors of the load management and triggers an emergency interruption
    /// if necessary.
    /// </summary>
    public class EmergencyInterruptionMonitoring : IEmergencyInterruptionMonitoring
    {
        /// <summary>
        /// Time the emergency interruption is kept after all errors are gone again.
        /// </summary>
        private static readonly TimeSpan DelayedErrorResetTimeSpan = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Counts steps only after the last error clears; the interruption holds until it has run
        /// out the ten seconds.
        /// </summary>
        private readonly IDiscreteTimer _guardianDiscreteTimer;
        /// <summary>
        /// Stays false until the first active error, so the timer's state is ignored before any
        /// error has occurred.
        /// </summary>
        private bool _errorTimerIsStarted;

        public EmergencyInterruptionMonitoring()
            : this(new DiscreteTimer(LoadManagerPv.DurationBetweenSteps) { ExpirationTimeSpan = DelayedErrorResetTimeSpan })
        {
        }

        /// <summary>
        /// Every error starts inactive, so no interruption is reported before the first signal
        /// arrives.
        /// </summary>
        private LoadManagementError _smartMeterTimeoutError = new LoadManagementError { SpecifiedErrorType = ErrorType.SmartMeterTimeout, SpecifiedErrorState = ErrorState.Inactive };
        private LoadManagementError _overCurrentError = new LoadManagementError { SpecifiedErrorType = ErrorType.OverCurrent, SpecifiedErrorState = ErrorState.Inactive };
        /// <summary>
        /// This field is created with the OverCurrent type but is only replaced by
        /// LoadImbalanceExceeded signals; its type is never read, only its state.
        /// </summary>
        private LoadManagementError _loadImbalanceExceeded = new LoadManagementError { SpecifiedErrorType = ErrorType.OverCurrent, SpecifiedErrorState = ErrorState.Inactive };



        /// <summary>
        /// Initializes a new instance of the <see cref="EmergencyInterruptionMonitoring"/> class.
        /// </summary>
        /// <param name="guardianDiscreteTimer">Additional delay before errors are gone again.</param>
        public EmergencyInterruptionMonitoring(IDiscreteTimer guardianDiscreteTimer)
        {
            _guardianDiscreteTimer = guardianDiscreteTimer;
        }

        /// <summary>
        /// Receive information about potential errors.
        /// </summary>
        /// <param name="error">Error which occurred.</param>
        public void SignalLoadManagementError(LoadManagementError error)
        {
            // Each signal overwrites the last stored error of its type, so an inactive signal
            // clears that type. Types not listed here are ignored.
            switch (error.SpecifiedErrorType)
            {
                case ErrorType.SmartMeterTimeout:
                    _smartMeterTimeoutError = error;
                    break;
                case ErrorType.OverCurrent:
                    _overCurrentError = error;
                    break;
                case ErrorType.LoadImbalanceExceeded:
                    _loadImbalanceExceeded = error;
                    break;
            }
        }

        /// <summary>
        /// Signals to the controller to do the next step.
        /// </summary>
        public void SignalNextStep()
        {
            if (IsAnyErrorActive())
            {
                // While any error is active the grace period restarts on every step, so it only
                // starts counting after the last error clears.
                _guardianDiscreteTimer.Reset();
                _errorTimerIsStarted = true;
            }
            else
            {
                if (_errorTimerIsStarted)
                {
                    // Not incremented before the first error, so a timer that was never started
                    // cannot expire on its own.
                    _guardianDiscreteTimer.Increment();
                }
            }
        }

        /// <summary>
        /// Retrieves information about whether an emergency interruption is needed or not.
        /// </summary>
        /// <returns> Interrupted if an emergency interruption is needed. Otherwise NotInterrupted.</returns>
        public InterruptionState EmergencyInterruption()
        {
            if (IsAnyErrorActive())
            {
                return InterruptionState.Interrupted;
            }

            // After the errors clear, the interruption lasts until the timer expires: ten seconds,
            // counted in steps of LoadManagerPv.DurationBetweenSteps.
            if (_errorTimerIsStarted && !_guardianDiscreteTimer.IsExpired())
            {
                return InterruptionState.Interrupted;
            }
            else
            {
                return InterruptionState.NotInterrupted;
            }
        }

        /// <summary>
        /// Checks if any error is currently present.
        /// </summary>
        /// <returns>True if any error is currently present; otherwise, false.</returns>
        private bool IsAnyErrorActive()
        {
            return _smartMeterTimeoutError.SpecifiedErrorState == ErrorState.Active || _overCurrentError.SpecifiedErrorState == ErrorState.Active
                || _loadImbalanceExceeded.SpecifiedErrorState == ErrorState.Active;
        }
    }
}
