/*
 * Wraps an IElectricalConsumer and passes most members straight through, adding three step-counted
 * delays around interruption and phase changes, plus a reserved current while a phase switch is in
 * progress. Each control cycle runs Pull, then any of ActivateInterruption, DeactivateInterruption
 * and SetNumberOfPhasesConsumer, then Push. Pull clears the per-cycle request flags and advances
 * the timers, and the request methods set those flags. Push resets every timer whose request was
 * not repeated in that cycle before pushing to the wrapped consumer. A delay therefore only runs
 * out when the same request is made in consecutive cycles for its whole span.
 */
using System;
using System.Threading.Tasks;
using log4net;
using HardwareComponents.ChargePoints;
using HardwareComponents.Extensions;
using HardwareComponentsShared.DataTypes;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;
using LoadManagementPv.Helpers;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using Schedulers;
using UnitValues;
using LoadCurrentsByPhaseTypes = HardwareComponents.Events.ChargePoints.SelectablePhasesState;

namespace LoadManagementPv
{
    /// <summary>
    /// Implements the load management consumer for the lower level as a simple decorator
    /// </summary>
    public class LoadManagementConsumer : ILoadManagementConsumer
    {

        /// <summary>
        /// The start delay gates ending an interruption, the stop delay gates starting one, and the
        /// increase-phase delay gates switching to three phases; each is advanced once per Pull.
        /// </summary>
        private readonly IDiscreteTimer _startDelayTimer;
        private readonly IDiscreteTimer _stopDelayTimer;
        private readonly IDiscreteTimer _increasePhaseDelayTimer;
        private readonly IElectricalConsumer _c;
        private readonly ILog _logger;
        private readonly IPhaseSwitchLock _phaseSwitchLock;

        /// <inheritdoc cref="IParametrization.Slot"/>
        public SlotNumber Slot => _c.Slot;
        /// <inheritdoc cref="IParametrization.Order"/>
        public uint Order => _c.Order;
        /// <inheritdoc cref="IParametrization.PhaseRotation"/>
        public PhaseRotation PhaseRotation => _c.PhaseRotation;
        /// <inheritdoc cref="IParametrization.MaxNumberOfPhases"/>
        public SelectablePhases MaxNumberOfPhases => _c.MaxNumberOfPhases;
        /// <inheritdoc cref="IParametrization.PhaseSwitchingPossible"/>
        public bool PhaseSwitchingPossible => _c.PhaseSwitchingPossible;
        /// <inheritdoc cref="IParametrization.CurrentLimits"/>
        public CurrentLimits CurrentLimits => _c.CurrentLimits;
        /// <inheritdoc cref="ILevelInput.SetpointCurrent"/>
        public CurrentValue SetpointCurrent
        {
            get => _c.SetpointCurrent;
            set => _c.SetpointCurrent = value;
        }
        
        /// <inheritdoc cref="ILevelInput.OldSetpointCurrent"/>
        public CurrentValue OldSetpointCurrent => _c.OldSetpointCurrent;
        
        /// <summary>
        /// Extra load added to MeasuredCurrent while a phase switch is in progress; recomputed on
        /// every Pull and zero otherwise.
        /// </summary>
        private ThreePhaseCurrent _reservedCurrent;
        public ThreePhaseCurrent ReservedCurrent => _reservedCurrent;

        /// <inheritdoc cref="ILevelInput.HasMeasuredCurrent"/>
        public bool HasMeasuredCurrent => _c.HasMeasuredCurrent;

        /// <summary>
        /// Measurement copied from the wrapped consumer in Pull; MeasuredCurrent reports it plus
        /// the reservation.
        /// </summary>
        private ThreePhaseCurrent _measuredCurrent;
        /// <inheritdoc cref="ILevelInput.MeasuredCurrent"/>
        public ThreePhaseCurrent MeasuredCurrent => _measuredCurrent + _reservedCurrent;

        /// <inheritdoc cref="ILevelInput.LiveMeasuredCurrent"/>
        public ThreePhaseCurrent LiveMeasuredCurrent => _c.LiveMeasuredCurrent;

        /// <inheritdoc cref="ILevelInput.ChargedEnergySession"/>
        public EnergyValue ChargedEnergySession => _c.ChargedEnergySession;

        /// <summary>
        /// Set by ActivateInterruption and DeactivateInterruption (each clears the other), cleared
        /// in Pull, and read in Push to decide whether the matching delay timer keeps counting.
        /// </summary>
        private bool _activateInterruptionRequested;
        private bool _deactivateInterruptionRequested;

        /// <summary>
        /// Handles the phase switching at the lower level, i.e. the exact orders
        /// </summary>
        public LoadCurrentsByPhaseTypes NumberOfPhasesConsumer
        {
            // While a switch requested in this cycle is pending, reports SwitchingTo1P or
            // SwitchingTo3P instead of the wrapped consumer's state, which
            // SetNumberOfPhasesConsumer has already set to the target state.
            get => _requestedSwitching ?? _c.NumberOfPhasesConsumer;
            set => _c.NumberOfPhasesConsumer = value;
        }

        /// <summary>
        /// The three-phase flag keeps the increase-phase delay counting, and the nullable switching
        /// state feeds the getter above; both are cleared in Pull.
        /// </summary>
        private bool _increasePhasesRequested;
        private LoadCurrentsByPhaseTypes? _requestedSwitching;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadManagementConsumer" /> class.
        /// </summary>
        /// <param name="copy">The interface to be decorated.</param>
        /// <param name="phaseSwitchLock">Phase switching is only possible when actually NO switching is taking place</param>
        /// <param name="startDelayTimer">Delay before an interruption may be ended.</param>
        /// <param name="stopDelayTimer">Delay before an interruption may be activated.</param>
        /// <param name="increasePhaseDelayTimer">Delay before switching to three phases.</param>
        public LoadManagementConsumer(IElectricalConsumer copy, IPhaseSwitchLock phaseSwitchLock, IDiscreteTimer startDelayTimer = null, IDiscreteTimer stopDelayTimer = null, IDiscreteTimer increasePhaseDelayTimer = null)
        {
            _c = copy;
            _phaseSwitchLock = phaseSwitchLock;
            // The logger name carries the slot so messages from several consumers can be told
            // apart.
            _logger = LogManager.GetLogger($"{GetType().FullName}[{_c.Slot}]");

            // Timers are counted in steps of LoadManagerPv.DurationBetweenSteps; the expiration
            // spans are set here even on injected timers, overwriting whatever they held.
            _startDelayTimer = startDelayTimer ?? new DiscreteTimer(LoadManagerPv.DurationBetweenSteps);
            _startDelayTimer.ExpirationTimeSpan = new TimeSpan(0, 5, 0);
            // Starts expired, so ending an interruption is not delayed until Push first resets
            // this timer in a cycle without a deactivation request.
            _startDelayTimer.ForceExpired();

            _stopDelayTimer = stopDelayTimer ?? new DiscreteTimer(LoadManagerPv.DurationBetweenSteps);
            // Interruption is only allowed after 60 seconds of repeated activation requests with
            // the setpoint held at its minimum (see Push).
            _stopDelayTimer.ExpirationTimeSpan = new TimeSpan(0, 0, 60);

            _increasePhaseDelayTimer = increasePhaseDelayTimer ?? new DiscreteTimer(LoadManagerPv.DurationBetweenSteps);
            // Switching to three phases is only allowed after ten minutes of repeated three-phase
            // requests while the consumer is ready, unless forced.
            _increasePhaseDelayTimer.ExpirationTimeSpan = new TimeSpan(0, 0, 10, 0); //Zeit, um nach dem letzten Mal Einschalten wieder umzuschalten
        }

        /// <inheritdoc cref="ILoadManagementConsumer.ActivateInterruption"/>
        public bool ActivateInterruption(bool force)
        {
            // The flags are set before the early returns, so the stop timer keeps counting even
            // while the request is being refused.
            _activateInterruptionRequested = true;
            _deactivateInterruptionRequested = false;

            // Returns false when already interrupted: the result tells whether the state was
            // changed by this call.
            if (Interruption == InterruptionState.Interrupted)
            {
                return false;
            }

            var expired = _stopDelayTimer.IsExpired();
            // Without force, the call waits for the stop timer; force bypasses it. Both log lines
            // below are written when a forced call also finds the timer expired.
            if (!force && !expired)
            {
                _logger.Debug($"Interruption is still delayed for {_stopDelayTimer.ExpiresIn}");
                return false;
            }

            if (force)
            {
                _logger.Debug("Interruption is forced");
            }

            if (expired)
            {
                _logger.Debug("Interruption is executed by Timer");
            }

            Interruption = InterruptionState.Interrupted;
            return true;
        }

        /// <inheritdoc cref="ILoadManagementConsumer.DeactivateInterruption"/>
        public bool DeactivateInterruption()
        {
            _deactivateInterruptionRequested = true;
            _activateInterruptionRequested = false;

            // Succeeds at once if nothing is interrupted, if OldInterruption still reports
            // NotInterrupted, or if the start delay has run out; otherwise the interruption stays
            // and false is returned.
            if (Interruption == InterruptionState.NotInterrupted || OldInterruption == InterruptionState.NotInterrupted || _startDelayTimer.IsExpired())
            {
                Interruption = InterruptionState.NotInterrupted;
                return true;
            }

            _logger.Debug($"Un-Interruption is still delayed for {_startDelayTimer.ExpiresIn}");
            return false;
        }

        /// <see cref="ILoadManagementConsumer.PhaseSwitchReturn"/>
        /// <inheritdoc />
        public ILoadManagementConsumer.PhaseSwitchReturn SetNumberOfPhasesConsumer(SelectablePhases phases, bool force)
        {
            // Marked before any check, so a refused or busy three-phase request still keeps the
            // increase-phase timer from being reset in Push.
            if (phases == SelectablePhases.ThreePhase)
            {
                _increasePhasesRequested = true;
            }

            var isReady = _c.IsReady;
            //Only for ready consumers the phase switch lock and busy state is checked
            if (_c.IsInterrupted() == false && isReady && !_phaseSwitchLock.SwitchAllowed())
            {
                // The shared lock is only consulted for ready consumers that are not interrupted;
                // others may switch regardless of switches elsewhere.
                return ILoadManagementConsumer.PhaseSwitchReturn.Busy;
            }

            // Compares with the wrapped consumer's own state, not the overridden getter, so a
            // target equal to the current state is Invalid.
            if (PhaseSwitchingPossible == false || phases.ToSelectablePhasesState() == _c.NumberOfPhasesConsumer)
            {
                return ILoadManagementConsumer.PhaseSwitchReturn.Invalid;
            }

            // A switch already in progress on the wrapped consumer blocks a new one.
            if (_c.NumberOfPhasesConsumer.IsSwitching())
            {
                return ILoadManagementConsumer.PhaseSwitchReturn.Busy;
            }

            switch (phases)
            {
                case SelectablePhases.SinglePhase:
                    _requestedSwitching = LoadCurrentsByPhaseTypes.SwitchingTo1P;
                    break;
                case SelectablePhases.ThreePhase:
                    // Switching up is held back by the timer only for ready consumers when not
                    // forced; switching to one phase has no delay.
                    if (force == false && isReady && !_increasePhaseDelayTimer.IsExpired())
                    {
                        return ILoadManagementConsumer.PhaseSwitchReturn.BlockedByTimer;
                    }
                    _requestedSwitching = LoadCurrentsByPhaseTypes.SwitchingTo3P;
                    break;
                default:
                    return ILoadManagementConsumer.PhaseSwitchReturn.Invalid;
            }

            // Writes the target state to the wrapped consumer and drops its setpoint to
            // CurrentLimits.Min.
            _c.NumberOfPhasesConsumer = phases.ToSelectablePhasesState();
            _c.SetpointCurrent = _c.CurrentLimits.Min;
            return ILoadManagementConsumer.PhaseSwitchReturn.OK;
        }

        /// <inheritdoc cref="ILoadManagementConsumer.NumberOfPhasesCar"/>
        /// <remarks>Needs special treatment as the pilot is switching and neither side knows the state of the other</remarks>
        public NumberOfPhases NumberOfPhasesCar => _c.NumberOfPhasesConsumer switch
        {
            LoadCurrentsByPhaseTypes.SwitchingTo1P => NumberOfPhases.P1, //Switching is too fast to set the pilot in time and the consumer  might be already in the state
            LoadCurrentsByPhaseTypes.SwitchingTo3P => NumberOfPhases.P3, //Switching is too fast to set the pilot in time and the consumer  might be already in the state
            _ => _c.NumberOfPhasesCar
        };

        /// <inheritdoc cref="ILoadManagementConsumer.IsReady"/>
        public bool IsReady => _c.IsReady;

        /// <inheritdoc cref="ILevelInput.Interruption"/>
        public InterruptionState Interruption { get => _c.Interruption; set => _c.Interruption = value; }

        /// <inheritdoc cref="ILevelInput.OldInterruption"/>
        public InterruptionState OldInterruption => _c.OldInterruption;

        /// <inheritdoc cref="IPushEmergencyInterruption.EmergencyInterruption"/>
        public InterruptionState EmergencyInterruption => _c.EmergencyInterruption;

        /// <inheritdoc cref="IPushEmergencyInterruption.SetEmergencyInterruption"/>
        public Task SetEmergencyInterruption(InterruptionState state) => _c.SetEmergencyInterruption(state);

        /// <inheritdoc cref="IElectricalConsumer.Push"/>
        public Task Push()
        {
            // Push resets each timer whose request did not occur this cycle. Example: if
            // ActivateInterruption is called every step for 59 s and then skipped once, the 60 s
            // stop delay starts over.
            if (!_activateInterruptionRequested)
            {
                _stopDelayTimer.Reset();
            }

            if (!_increasePhasesRequested)
            {
                _increasePhaseDelayTimer.Reset();
            }

            // The stop delay also restarts whenever the setpoint is above the minimum, so an
            // unforced interruption only follows once the consumer has stayed at minimum current
            // for the whole delay.
            if (SetpointCurrent > CurrentLimits.Min)
            {
                _stopDelayTimer.Reset();
            }

            if (!_deactivateInterruptionRequested)
            {
                _startDelayTimer.Reset();
            }

            return _c.Push();
        }

        /// <inheritdoc cref="IElectricalConsumer.Pull"/>
        public void Pull()
        {
            // Clears this cycle's requests before the next decision phase, then advances every
            // timer once.
            _activateInterruptionRequested = false;
            _deactivateInterruptionRequested = false;
            _increasePhasesRequested = false;
            _requestedSwitching = null;

            _startDelayTimer.Increment();
            _stopDelayTimer.Increment();
            _increasePhaseDelayTimer.Increment();
            
            // The wrapped consumer is pulled after the timers advance and before its measurement
            // is copied.
            _c.Pull();

            _measuredCurrent = _c.MeasuredCurrent;
            // The reservation defaults to zero and is only set while the wrapped consumer reports
            // a phase switch in progress.
            _reservedCurrent = ThreePhaseCurrent.ThreePhaseCurrentZero;

            // When the consumer is ready and Balance.IsPositive with 2 A is false for the
            // measurement, a switching consumer is counted as drawing its minimum current.
            // Example: with a 6 A minimum and SwitchingTo3P, MeasuredCurrent reports the
            // measurement plus 6 A on each phase chosen for P3 and PhaseRotation.
            if (_c.IsReady && !_measuredCurrent.Balance.IsPositive(new Ampere(2)))
            {
                var numberOfPhasesConsumer = _c.NumberOfPhasesConsumer;
                if (numberOfPhasesConsumer == LoadCurrentsByPhaseTypes.SwitchingTo1P)
                {
                    _reservedCurrent = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P1, PhaseRotation, CurrentLimits.Min);
                }

                if (numberOfPhasesConsumer == LoadCurrentsByPhaseTypes.SwitchingTo3P)
                {
                    _reservedCurrent = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P3, PhaseRotation, CurrentLimits.Min);
                }
            }
        }

        /// <inheritdoc cref="IPushEmergencyInterruption.PeakConsumer"/>
        public void PeakConsumer(bool active) => _c.PeakConsumer(active);

        /// <inheritdoc cref="ILoadManagementConsumer.SkipStartTimer"/>
        public void SkipStartTimer()
        {
            // Lets the next DeactivateInterruption succeed without waiting, unless a Push without
            // a deactivation request resets the timer first.
            _startDelayTimer.ForceExpired();
        }

        /// <inheritdoc cref="ILoadManagementConsumer.ResetStopTimer"/>
        public void ResetStopTimer()
        {
            // Restarts the delay before an interruption may be activated.
            _stopDelayTimer.Reset();
        }

        /// <inheritdoc cref="IDisposable.Dispose"/>
        /// <remarks>This decorator has no own outside resources, so only pass.</remarks>
        public void Dispose() => _c.Dispose();
    }
}
