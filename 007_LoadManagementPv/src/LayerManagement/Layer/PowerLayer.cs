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
    /// Power Layer for load management.
    /// </summary>
    public class PowerLayer : AbstractLmLayer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PowerLayer"/> class.
        /// </summary>
        /// <param name="layerType">LayerType of this layer.</param>
        /// <param name="next">Link to the next layer.</param>
        /// <param name="maxImbalance">Configured maximum imbalance.</param>
        public PowerLayer(LayerType layerType,
                          ILmLayer? next,
                          CurrentValue maxImbalance)
            : base(layerType, next, maxImbalance) { }

        /// <summary>
        /// Step width for current changes to the setpoint.
        /// </summary>
        protected static readonly Ampere StepWidth = new(1.0);

        /// <summary>
        /// Get reservation current for one consumer.
        /// </summary>
        protected override CurrentValue GetReservationCurrent(ILoadManagementConsumer consumer)
        {
            // A setpoint below minimum is counted from the minimum, so reservation is the span
            // from minimum to maximum.
            CurrentValue setpoint = consumer.HasSetpointBelowMin() ? consumer.CurrentLimits.Min : consumer.SetpointCurrent;
            return consumer.CurrentLimits.Max - setpoint;
        }

        /// <summary>
        /// Check if consumer could be used to increase setpoints from this layer.
        /// </summary>
        /// <param name="c">Consumer to check.</param>
        /// <returns>True if list of consumers should be created.</returns>
        protected override bool ReadyToBeUsedInIncreaseStep(ILoadManagementConsumer c)
        {
            return !c.IsInterrupted() &&
                   !c.HasSetpointBelowMin() &&
                   !c.DuringPhaseSwitch(); // no phase switch in progress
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
            // Every active phase of the car must have at least one step width of power-layer
            // current left.
            return ReadyToBeUsedInIncreaseStep(c) &&
                   !c.HasSetpointMax() &&
                   ThreePhaseHelper.CheckForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation, availCurrent.CurrentForPowerLayers,
                                                         currentValue => currentValue >= StepWidth);
        }

        /// <summary>
        /// Get current to add to current setpoint.
        /// </summary>
        protected override CurrentValue GetIncreaseStep(ILoadManagementConsumer c)
        {
            return StepWidth;
        }

        /// <summary>
        /// Increase setpoint of one consumer.
        /// </summary>
        /// <param name="c">Consumer to update.</param>
        /// <returns>true when consumer was increased.</returns>
        protected override bool IncreaseConsumer(ILoadManagementConsumer c)
        {
            // Setpoints at or above maximum are never raised; a step that overshoots is clipped to
            // maximum.
            if (c.SetpointCurrent >= c.CurrentLimits.Max)
            {
                return false;
            }

            c.SetpointCurrent += GetIncreaseStep(c);

            if (c.SetpointCurrent > c.CurrentLimits.Max)
            {
                c.SetpointCurrent = c.CurrentLimits.Max;
            }

            return true;
        }

        /// <summary>
        /// Reduce to minimum current on all configured phases.
        /// </summary>
        /// <returns>Sum of current which was reduced.</returns>
        protected override ThreePhaseCurrent ReduceToMin(IEnumerable<ILoadManagementConsumer> consumers)
        {
            // Sums per phase the current each consumer gave up on its car's active phases.
            return consumers.Aggregate(ThreePhaseCurrent.ThreePhaseCurrentZero,
                                       (current, c) => current +
                                                       ThreePhaseHelper.CreateForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation,
                                                                                              c.ReduceSetpointToMin()));
        }

        /// <summary>
        /// Gets all consumers which can be increased and have the lowest setpoint.
        /// </summary>
        /// <returns>All consumers with the lowest setpoint.</returns>
        protected override IList<ILoadManagementConsumer> ConsumersCanBeIncreased(
            IList<ILoadManagementConsumer> consumersAlreadyCharging,
            LmControlUnit availCurrent)
        {
            var newList = consumersAlreadyCharging
                          .Where(c => c.CanIncreaseSetpoint() &&
                                      !IncreaseWouldIncreaseImbalance(c, availCurrent) &&
                                      ThreePhaseHelper.CheckForActivePhases(
                                                                            c.NumberOfPhasesCar, c.PhaseRotation, availCurrent.CurrentForPowerLayers, availCurrentPhase => availCurrentPhase >= StepWidth))
                          .ToList();

            // Only consumers at the lowest setpoint are returned, so setpoints are raised evenly
            // from the bottom. On an empty list Min gives null and the result stays empty.
            CurrentValue iterationSetpointMin = newList.Min(c => c.SetpointCurrent);
            return newList.Where(c => c.SetpointEquals(iterationSetpointMin)).ToList();
        }

        /// <summary>
        /// Decrease the current setpoint for a single consumer.
        /// </summary>
        /// <param name="c">Charging point to adapt (decrease by one).</param>
        /// <param name="stepWidth">Step width.</param>
        /// <returns>Current of decrease per phase.</returns>
        protected static ThreePhaseCurrent ReduceCurrent(ILoadManagementConsumer c,
                                                         CurrentValue stepWidth)
        {
            // The setpoint is always lowered by StepWidth, whatever stepWidth is passed; the
            // parameter only caps the reported decrease.
            c.SetpointCurrent -= StepWidth;
            // Without a measurement nothing is reported as freed, even though the setpoint was
            // lowered.
            if (!c.HasMeasuredCurrent)
            {
                return ThreePhaseCurrent.ThreePhaseCurrentZero;
            }

            // old current we have from that consumer on all configured phases (measured value)
            return ThreePhaseHelper.DoForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation, c.MeasuredCurrent, measuredCurrent =>
            {
                // The freed current is the measured current above the new setpoint, capped at
                // stepWidth and never negative; measured 14 A with new setpoint 15 A frees 0 A,
                // measured 20 A with new setpoint 15 A frees 1 A.
                CurrentValue decrease = measuredCurrent - c.SetpointCurrent;
                decrease = CurrentValue.Min(decrease, stepWidth);
                if (!decrease.IsPositive())
                {
                    return CurrentValue.CurrentZero;
                }

                return decrease;
            });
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
            // Nothing is reduced unless at least one power-layer phase is negative.
            if (!value.CurrentForPowerLayers.IsAnyPhaseNegative())
            {
                return LmControlUnit.LmControlUnitZero;
            }

            var notInterruptedReversed = ElectricalConsumers.Where(c => !c.IsInterrupted() && c.HasSetpointAboveMin())
                                                            .Reverse().ToImmutableList();

            return TryAvoidOvercurrent(ref value, notInterruptedReversed).ToLmControlUnit();
        }

        private static ThreePhaseCurrent TryAvoidOvercurrent(ref LmControlUnit value,
                                                             IReadOnlyCollection<ILoadManagementConsumer>
                                                                 notInterruptedReversed)
        {
            ThreePhaseCurrent sum = ThreePhaseCurrent.ThreePhaseCurrentZero;

            // we start as long until we are in current, reducing the step by step, beginning at the lowest set points
            // this can happen when breaker length is exceeded.
            bool maybeMoreWorkTodo;

            do
            {
                maybeMoreWorkTodo = false;

                // Re-filtered each pass and sorted highest setpoint first, so the largest
                // setpoints are lowered first.
                foreach (var c in notInterruptedReversed.Where(c => c.HasSetpointAboveMin())
                                                        .OrderByDescending(c => c.SetpointCurrent))
                {
                    // Consumers whose active phases are all non-negative are skipped, since
                    // reducing them cannot help the overloaded phase.
                    if (ThreePhaseHelper.CheckForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation, value.CurrentForPowerLayers,
                                                              currentValue => !currentValue.IsNegative()))
                    {
                        continue;
                    }

                    maybeMoreWorkTodo = true;

                    ThreePhaseCurrent decreaseStep = ReduceCurrent(c, StepWidth);
                    value = value + decreaseStep.ToLmControlUnit();
                    sum += decreaseStep;

                    // Stops as soon as no phase is negative so further consumers are not reduced
                    // needlessly.
                    if (!value.CurrentForPowerLayers.IsAnyPhaseNegative())
                    {
                        break;
                    }
                }
            } while (maybeMoreWorkTodo &&
                     value.CurrentForPowerLayers.IsAnyPhaseNegative());

            return sum;
        }

        /// <summary>
        /// Reduce the imbalance on all configured phases.
        /// </summary>
        /// <param name="value">Current for this layer.</param>
        /// <returns>Current which was made available by this layer.</returns>
        protected override LmControlUnit ReduceImbalance(LmControlUnit value)
        {
            var freedCurrent = ThreePhaseCurrent.ThreePhaseCurrentZero;

            var maybeMoreWorkTodo = true;

            // in first iteration,  HasImbalance is true, but freeLayerX.ForEach() is empty
            while (HasImbalance(value) && maybeMoreWorkTodo)
            {
                maybeMoreWorkTodo = false;

                // Only reduce I if imbalance has been changing (which is normally the case)
                ElectricalConsumers
                    .Where(c => c.IsCharging() && c.HasSetpointAboveMin() && c.CanHelpToReduceImbalance(value.CurrentForPowerLayers)) // current goes from 1P to 3P and we have a large imbalance on the line -> Avoid running a 1P charging
                    .Reverse()
                    .TakeWhile(_ => HasImbalance(value))
                    .ForEach(c =>
                    {
                        maybeMoreWorkTodo = true;

                        ThreePhaseCurrent decreaseStep = ReduceCurrent(c, StepWidth);
                        value.CurrentForPowerLayers += decreaseStep;
                        freedCurrent += decreaseStep;
                    });

                // We'd like to also reduce setpoint currents below the minimum to further reduce imbalance, but Eco layers didn't like that when setpoint became negative...see #id30786
            }

            return freedCurrent.ToLmControlUnit();
        }
    }
}
