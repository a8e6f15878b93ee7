using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;
using LoadManagementPv.Helpers;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using UnitValues;

namespace LoadManagementPv.LayerManagement.Layer
{
    /// <summary>
    /// Eco-Layer for load management.
    /// </summary>
    public class EcoLayer : PowerLayer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EcoLayer"/> class.
        /// </summary>
        /// <param name="layerType">LayerType of this layer.</param>
        /// <param name="next">Link to the next layer.</param>
        /// <param name="maxImbalance">Configured maximum imbalance.</param>
        public EcoLayer(LayerType layerType,
                        ILmLayer next,
                        CurrentValue maxImbalance)
            : base(layerType, next, maxImbalance) { }

        /// <summary>
        /// Check if consumer can be increased.
        /// </summary>
        /// <param name="c">Consumer to check.</param>
        /// <param name="availCurrent">Current available on each phase.</param>
        /// <returns>true, when consumer can be increased, false otherwise.</returns>
        protected override bool CanIncrease(ILoadManagementConsumer c,
                                            LmControlUnit availCurrent)
        {
            // The required eco headroom is the per-phase imbalance of one step on the car's active
            // phases, so a single-phase car needs more headroom than its step spread over three
            // phases.
            var consumerThreePhase = ThreePhaseHelper.CreateForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation, StepWidth);
            CurrentValue maxStepImbalance = consumerThreePhase.Balance;

            // in eco layers there is no power left!
            return base.CanIncrease(c, availCurrent) &&
                   availCurrent.CurrentSumForEcoLayers >= maxStepImbalance;
        }

        /// <summary>
        /// Increase the setpoints of all consumers in this layer if possible.
        /// </summary>
        /// <param name="value">Current available to increase setpoints.</param>
        /// <returns>Amount of current allocated (not available anymore for later layers).</returns>
        protected override LmControlUnit Increase(LmControlUnit value)
        {
            // Setpoints are raised first and phases switched afterwards, so a switch only uses
            // current left over after stepping existing setpoints.
            value = base.Increase(value);
            value = IncreasePhases(value);
            return value;
        }

        /// <summary>
        /// Compares the power-layer imbalance before and after a switch from one to three phases at
        /// minimum current; a result that is already within limits never blocks the switch.
        /// </summary>
        private bool PhaseSwitchingWouldIncreaseImbalance(ILoadManagementConsumer c,
                                                          LmControlUnit availCurrent)
        {
            ThreePhaseCurrent newProposedCurrent1P = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P1, c.PhaseRotation,
                                                                                                c.SetpointCurrent);

            ThreePhaseCurrent currentCurrent3P = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P3, c.PhaseRotation,
                                                                                                   c.CurrentLimits.Min);

            // Freed single-phase setpoint is added back and the three-phase minimum is taken away,
            // giving the available current as it would be after the switch.
            ThreePhaseCurrent newForPowerLayers = availCurrent.CurrentForPowerLayers + newProposedCurrent1P - currentCurrent3P;

            if (HasImbalance(newForPowerLayers))
            {
                CurrentValue oldImbalance = availCurrent.CurrentForPowerLayers.GetImbalance();

                return newForPowerLayers.GetImbalance() > oldImbalance;
            }

            return false;
        }

        /// <summary>
        /// Increase phase count of all consumers in this layer.
        /// </summary>
        /// <param name="value">LmControlUnit for this layer.</param>
        /// <returns>LmControlUnit after switching phases.</returns>
        private LmControlUnit IncreasePhases(LmControlUnit value)
        {
            // Each successful switch changes the available current, so the pass repeats until a
            // full pass switches nothing.
            bool maybeMoreWorkTodo;

            do
            {
                maybeMoreWorkTodo = false;

                // Only single-phase consumers whose setpoint did not change in this cycle are
                // considered, so a consumer is not stepped and switched in the same cycle.
                foreach (var c in ElectricalConsumers.Where(c => c.NumberOfPhasesConsumer == HardwareComponents.Events.ChargePoints.SelectablePhasesState.SinglePhase &&
                                                                 c.PhaseSwitchingPossible &&           // no phase switch in progress
                                                                 c.SetpointCurrent == c.OldSetpointCurrent))
                {
                    if (!PhaseSwitchingWouldIncreaseImbalance(c, value))
                    {
                        ThreePhaseCurrent threePhaseCurrent1P = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P1, c.PhaseRotation, c.SetpointCurrent);
                        // Extra current the switch needs per phase: the three-phase minimum minus
                        // what the single-phase setpoint already uses.
                        ThreePhaseCurrent threePhaseCurrent3P = ThreePhaseHelper.CreateForActivePhases(NumberOfPhases.P3, c.PhaseRotation, c.CurrentLimits.Min) - threePhaseCurrent1P;

                        // increase current by changed phase count
                        LmControlUnit newValue = value - threePhaseCurrent3P.ToLmControlUnit();

                        // A switch is taken only if no phase of the available current goes
                        // negative afterwards.
                        if (!newValue.IsAnyPhaseNegative())
                        {
                            // Available current is charged only when the consumer accepts the
                            // switch; a refused or busy switch leaves it unchanged.
                            if (c.SetNumberOfPhasesConsumer(HardwareComponents.ChargePoints.SelectablePhases.ThreePhase, false) == ILoadManagementConsumer.PhaseSwitchReturn.OK)
                            {
                                value = newValue;
                                maybeMoreWorkTodo = true;
                            }
                        }
                    }
                }
            } while (maybeMoreWorkTodo);
            return value;
        }

        /// <summary>
        /// Decrease setpoint of all consumers in this layer on demand.
        /// </summary>
        /// <param name="value">Current amount to decrease by.</param>
        /// <param name="force">is not used in this layer type.</param>
        /// <returns>Current which can be freed by this layer.</returns>
        protected override LmControlUnit Decrease(LmControlUnit value,
                                                  bool force)
        {
            // The base layer first clears overcurrent; what it freed is added back before checking
            // whether eco current is still negative.
            LmControlUnit currentLmControlUnit = base.Decrease(value, force);
            value += currentLmControlUnit;

            if (value.CurrentSumForEcoLayers.IsNegative())
            {
                // Consumers are visited in reverse order, so the last listed are reduced first.
                var toDecrease = ElectricalConsumers.Where(c => !c.IsInterrupted() && c.HasSetpointAboveMin())
                                                    .Reverse().ToImmutableList();

                ThreePhaseCurrent currentThreePhaseCurrent = TryAvoidFeeding(ref value, toDecrease);

                currentLmControlUnit += currentThreePhaseCurrent.ToLmControlUnit();
            }

            return currentLmControlUnit;
        }

        /// <summary>
        /// Steps consumers down one step at a time, round robin, until eco current is no longer
        /// negative or no consumer is left above minimum.
        /// </summary>
        private static ThreePhaseCurrent TryAvoidFeeding(ref LmControlUnit value,
                                                         IReadOnlyCollection<ILoadManagementConsumer>
                                                             notInterruptedReversed)
        {
            ThreePhaseCurrent sum = ThreePhaseCurrent.ThreePhaseCurrentZero;
            
            // check all consumers with setpoint above min if we still have negative eco current available.
            // we try to recover negative eco current so the grid feeding stops.
            bool maybeMoreWorkTodo;

            do
            {
                maybeMoreWorkTodo = false;

                // The filter is evaluated again each pass, so consumers that reached minimum drop
                // out and the loop ends when none are left.
                foreach (var c in notInterruptedReversed.Where(c => c.HasSetpointAboveMin()))
                {
                    if (!value.CurrentSumForEcoLayers.IsNegative())
                    {
                        break;
                    }

                    maybeMoreWorkTodo = true;

                    ThreePhaseCurrent decreaseStep = ReduceCurrent(c, StepWidth);
                    value = value + decreaseStep.ToLmControlUnit();
                    sum += decreaseStep;
                }
            } while (maybeMoreWorkTodo && value.CurrentSumForEcoLayers.IsNegative());

            return sum;
        }
    }
}
