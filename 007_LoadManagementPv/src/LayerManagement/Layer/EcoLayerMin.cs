using System;
using System.Collections.Generic;
using System.Linq;
using HardwareComponents.ChargePoints;
using HardwareComponents.Extensions;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;
using LoadManagementPv.Helpers;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using Schedulers;
using UnitValues;

namespace LoadManagementPv.LayerManagement.Layer
{
    /// <summary>
    /// Eco-Layer for load management with minimum load
    /// </summary>
    public class EcoLayerMin : PowerLayerMin
    {
        /// <summary>
        /// Delays phase reduction and single-phase fallback while grid draw is still within the
        /// allowed time.
        /// </summary>
        private readonly IDiscreteTimer _maxGridConsumptionTimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="EcoLayerMin"/> class.
        /// </summary>
        /// <param name="layerType">LayerType of this layer.</param>
        /// <param name="next">Link to the next layer.</param>
        /// <param name="maxImbalance">Configured maximum imbalance.</param>
        /// <param name="layerMeasurements">Measurements used for decisions.</param>
        public EcoLayerMin(LayerType layerType, ILmLayer? next, CurrentValue maxImbalance,
                           ILayerMeasurements layerMeasurements)
            : base(layerType, next, maxImbalance)
        {
            _maxGridConsumptionTimer = layerMeasurements.MaxGridConsumptionTimer;
        }

        /// <summary>
        /// Check if there is any eco reservation current left in this layer.
        /// </summary>
        protected override bool CheckIfIHaveEcoReservationCurrent()
        {
            foreach (var c in ElectricalConsumers)
            {
                if (GetReservationCurrent(c) > Ampere.Zero)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if consumer can be increased.
        /// </summary>
        /// <param name="c">Consumer to check.</param>
        /// <param name="availCurrent">Current available on each phase.</param>
        /// <returns>true, when consumer can be increased, false otherwise.></returns>
        protected override bool CanIncrease(ILoadManagementConsumer c,
                                            LmControlUnit availCurrent)
        {
            // An interrupted consumer counts as drawing nothing, so it must find headroom for its
            // whole minimum.
            var setpoint = c.IsInterrupted() ? CurrentValue.CurrentZero : c.SetpointCurrent;
            var remainingCurrentToMinimum = c.CurrentLimits.Min - setpoint;

            // Uses the phase count the consumer will have once a pending switch completes, so
            // headroom is checked against the phases it will really use.
            CurrentValue maxStepImbalance = ThreePhaseHelper.CreateForActivePhases(c.NumberOfPhasesConsumer
                                                                                     .AssumeSwitchingAsCompleted().ToNumberOfPhases(), c.PhaseRotation, remainingCurrentToMinimum)
                                                            .Balance;

            // in eco layers there is no power left!
            return base.CanIncrease(c, availCurrent) &&
                   availCurrent.CurrentSumForEcoLayers >= maxStepImbalance;
        }

        /// <summary>
        /// Not used in this layer type.
        /// </summary>
        protected override LmControlUnit IncreasePhases(LmControlUnit value)
        {
            return value;
        }

        /// <summary>
        /// Decrease setpoint of all consumers in this layer.
        /// </summary>
        /// <param name="value">Current amount to decrease by.</param>
        /// <param name="force">Ignore timeout when true.</param>
        /// <returns>Current which can be freed by this layer.</returns>
        protected override LmControlUnit Decrease(LmControlUnit value,
                                                  bool force)
        {
            // use eco only charging points with only 1 phase enabled, and which can be disabled.
            // first decrease current in minimum step by step; then reduce number of phases

            LmControlUnit currentLmControlUnit = base.Decrease(value, force);
            // Current freed by the base decrease is added back before checking whether eco current
            // is still negative.
            value += currentLmControlUnit;

            if (value.CurrentSumForEcoLayers.IsNegative())
            {
                LmControlUnit newValue = value;
                value = DecreasePhases(value);
                // The difference between the value after and before phase reduction is the current
                // freed by switching phases.
                currentLmControlUnit += value - newValue;
            }

            if (value.CurrentSumForEcoLayers.IsNegative())
            {
                // Here only consumers at or below minimum are taken, those the base decrease could
                // not step down further.
                var toDecrease = ElectricalConsumers.Where(c => !c.IsInterrupted() && !c.HasSetpointAboveMin()).Reverse();

                // Unlike the eco layer above, each consumer is reduced once to the floor and
                // switched to one phase, not stepped down.
                ThreePhaseCurrent reducedCurrent = TryAvoidFeeding(ref value, toDecrease, force);
                currentLmControlUnit += reducedCurrent.ToLmControlUnit();
            }

            // After eco current is recovered by freeing current, the timer is restarted with 20
            // seconds, so the next phase reduction waits again.
            if (!value.CurrentSumForEcoLayers.IsNegative() && _maxGridConsumptionTimer.IsExpired() && currentLmControlUnit.IsAnyPhasePositive())
            {
                _maxGridConsumptionTimer.ExpiresIn = TimeSpan.FromSeconds(20);
            }

            // Mode3: 3phase all cp are active, but no power to spare.
            if (value.CurrentSumForEcoLayers.IsNegative() && (_maxGridConsumptionTimer.IsExpired() | force))
            {
                foreach(ILoadManagementConsumer chargePoint in ElectricalConsumers
                    .Where(c => c.NumberOfPhasesConsumer.AssumeSwitchingAsCompleted() == SelectablePhases.ThreePhase &&
                                c.PhaseSwitchingPossible && 
                                c.Interruption == InterruptionState.NotInterrupted)
                    .Reverse())
                {
                    // The switch result is ignored here; a busy or refused consumer keeps three
                    // phases.
                    chargePoint.SetNumberOfPhasesConsumer(SelectablePhases.SinglePhase, false);
                }
            }

            return currentLmControlUnit;
        }

        /// <summary>
        /// Lowers the setpoint to the floor and then requests a single-phase switch; the switch
        /// result is ignored, only the reduced current is returned.
        /// </summary>
        private static ThreePhaseCurrent ReduceCurrent(ILoadManagementConsumer c)
        {
            ThreePhaseCurrent currentThreePhaseCurrent = ReduceCurrent(c, true);
            c.SetNumberOfPhasesConsumer(SelectablePhases.SinglePhase, false);
            return currentThreePhaseCurrent;
        }

        private ThreePhaseCurrent TryAvoidFeeding(ref LmControlUnit value,
                                                  IEnumerable<ILoadManagementConsumer> notInterruptedReversed, bool force)
        {
            ThreePhaseCurrent sum = ThreePhaseCurrent.ThreePhaseCurrentZero;

            // check all consumers with setpoint above min if we still have negative eco current available.
            // we try to recover negative eco current so the grid feeding stops.
            foreach (var c in notInterruptedReversed)
            {
                if (!value.CurrentSumForEcoLayers.IsNegative())
                {
                    break;
                }

                // we wait for PvConfig.Instance.MaxGridConsumptionTimeout until we switch phases
                if (_maxGridConsumptionTimer.IsExpired() | force)
                {
                    ThreePhaseCurrent decreaseStep = ReduceCurrent(c);
                    value = value + decreaseStep.ToLmControlUnit();
                    sum += decreaseStep;
                }
            }

            return sum;
        }

        private bool PhaseSwitchingWouldIncreaseImbalance(ILoadManagementConsumer c,
                                                          LmControlUnit availCurrent)
        {
            ThreePhaseCurrent newProposedCurrent3P = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P3, c.PhaseRotation,
                                                                                                c.SetpointCurrent);

            ThreePhaseCurrent currentCurrent1P = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P1, c.PhaseRotation,
                                                                                                   c.CurrentLimits.Min);

            // Available current as it would be after the switch: the three-phase setpoint is added
            // back and the single-phase minimum is taken away.
            ThreePhaseCurrent newForPowerLayers = availCurrent.CurrentForPowerLayers + newProposedCurrent3P - currentCurrent1P;

            if (HasImbalance(newForPowerLayers))
            {
                CurrentValue oldImbalance = availCurrent.CurrentForPowerLayers.GetImbalance();

                return newForPowerLayers.GetImbalance() > oldImbalance;
            }

            return false;
        }

        /// <summary>
        /// Switches at most one consumer per call, the last in the list, and stops at once if a
        /// consumer reports busy.
        /// </summary>
        private LmControlUnit DecreasePhases(LmControlUnit value)
        {
            // Only decrease phases when the grid consumption timer has expired
            if (!_maxGridConsumptionTimer.IsExpired())
            {
                return value;
            }

            // Mode3: Where all cps are at minimum current
            foreach (ILoadManagementConsumer c in ElectricalConsumers.Where(c => c.NumberOfPhasesConsumer == HardwareComponents.Events.ChargePoints.SelectablePhasesState.ThreePhase &&
                                                                                 c.PhaseSwitchingPossible &&                                            // no phase switch in progress
                                                                                 c.SetpointCurrent == c.CurrentLimits.Min &&
                        !PhaseSwitchingWouldIncreaseImbalance(c, value))
                                                                     .Reverse())
            {
                // Current at the setpoint on three phases, from which the single-phase minimum is
                // subtracted to get the freed current.
                ThreePhaseCurrent current = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P3, c.PhaseRotation, c.SetpointCurrent);
                switch(c.SetNumberOfPhasesConsumer(SelectablePhases.SinglePhase, false))
                {
                    case ILoadManagementConsumer.PhaseSwitchReturn.Busy:
                        return value;
                    case ILoadManagementConsumer.PhaseSwitchReturn.OK:
                        {
                            ThreePhaseCurrent newCurrent = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P1, c.PhaseRotation, c.CurrentLimits.Min);
                            ThreePhaseCurrent diff = current - newCurrent;

                            // increase current by changed phase count
                            return value + diff.ToLmControlUnit();
                        }
                }
            }

            return value;
        }
    }
}
