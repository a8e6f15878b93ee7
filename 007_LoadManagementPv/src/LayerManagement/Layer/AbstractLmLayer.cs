/*
 * Implements one layer in a chain of load-management layers; each layer keeps its own ordered set
 * of consumers and a reference to the next layer. Increase requests are served by this layer
 * first, and whatever current is left is handed to the next layer. Decrease and imbalance requests
 * go to the next layer first, and this layer acts on the rest. Subclasses supply the rules for
 * reservations, step sizes and which consumers may grow through the abstract members.
 */
using System.Collections.Generic;
using System.Linq;
using LoadManagementPv.Comparer;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;
using LoadManagementPv.Helpers;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using log4net;
using UnitValues;


namespace LoadManagementPv.LayerManagement.Layer;

public abstract class AbstractLmLayer : ILmLayer, ILmLayerControl
{
    private readonly LayerType _theLayerType;

    /// <summary>
    /// When this is null, HasImbalance always reports false, so imbalance limits are not checked.
    /// </summary>
    protected readonly CurrentValue MaxImbalance;
    protected ILmLayer NextLayer { get; }

    protected abstract CurrentValue GetReservationCurrent(ILoadManagementConsumer consumer);

    protected abstract ThreePhaseCurrent ReduceToMin(IEnumerable<ILoadManagementConsumer> consumers);

    protected abstract IList<ILoadManagementConsumer> ConsumersCanBeIncreased(
        IList<ILoadManagementConsumer> consumersAlreadyCharging, LmControlUnit availCurrent);

    protected abstract CurrentValue GetIncreaseStep(ILoadManagementConsumer c);

    protected abstract bool IncreaseConsumer(ILoadManagementConsumer c);

    protected abstract bool ReadyToBeUsedInIncreaseStep(ILoadManagementConsumer c);

    protected abstract bool CanIncrease(ILoadManagementConsumer c, LmControlUnit availCurrent);

    protected abstract LmControlUnit Decrease(LmControlUnit value, bool force);

    protected abstract LmControlUnit ReduceImbalance(LmControlUnit value);

    /// <summary>
    /// Ordered by the ByOrder comparer, which sets the order in which consumers receive current. A
    /// consumer that the comparer ranks equal to one already in the set is not added again.
    /// </summary>
    protected SortedSet<ILoadManagementConsumer> ElectricalConsumers { get; } =
        new SortedSet<ILoadManagementConsumer>(new ByOrder());


    protected AbstractLmLayer(LayerType layerType, ILmLayer nextLayer, CurrentValue maxImbalance)
    {
        _theLayerType = layerType;
        NextLayer = nextLayer;

        MaxImbalance = maxImbalance;
    }

    /// <summary>
    /// Adds up each consumer's reservation current, spread over its active phases and rotation,
    /// starting from zero. An empty set yields zero.
    /// </summary>
    private LmControlUnit GetReservationCurrents()
    {
        return ElectricalConsumers
            .Aggregate(ThreePhaseCurrent.ThreePhaseCurrentZero, (current, c) =>
                current + ThreePhaseHelper.CreateForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation,
                    GetReservationCurrent(c))).ToLmControlUnit();
    }

    protected virtual bool CheckIfIHaveEcoReservationCurrent()
    {

        return false;
    }


    protected IList<ILoadManagementConsumer> ConsumersToBeIncreased()
    {
        return ElectricalConsumers.Where(e => ReadyToBeUsedInIncreaseStep(e)).ToList();
    }

    /// <summary>
    /// Gives each candidate at most one step per call, in list order. A consumer gets a step only
    /// if CanIncrease allows it and the step would not worsen imbalance. Only a successful
    /// IncreaseConsumer takes the step from both the per-phase budget and the eco sum. The return
    /// value tells Increase whether to run another round.
    /// </summary>
    private bool DistributeCurrent(IList<ILoadManagementConsumer> consumersMaybeToIncrease, ref LmControlUnit availCurrent)
    {
        bool increased = false;
        foreach (ILoadManagementConsumer c in consumersMaybeToIncrease)
        {
            if (CanIncrease(c, availCurrent) && !IncreaseWouldIncreaseImbalance(c, availCurrent))
            {
                ThreePhaseCurrent increaseStep =
                    ThreePhaseHelper.CreateForActivePhases(c.NumberOfPhasesCar, c.PhaseRotation, GetIncreaseStep(c));
                if (IncreaseConsumer(c))
                {
                    increased = true;
                    availCurrent.CurrentForPowerLayers -= increaseStep;
                    availCurrent.CurrentSumForEcoLayers -= increaseStep.Balance;
                }
            }
        }
        return increased;
    }

    protected virtual LmControlUnit Increase(LmControlUnit value)
    {
        IList<ILoadManagementConsumer> consumersMayBeToIncrease = ConsumersToBeIncreased();
        if (consumersMayBeToIncrease.Count == 0)
        {
            return value;
        }

        // Candidates are first reduced to their minimum, and the current this frees is added to
        // the budget, so the redistribution starts from minimum.
        LmControlUnit availCurrent = value + ReduceToMin(consumersMayBeToIncrease).ToLmControlUnit();

        bool increased;
        // Each round asks the subclass again which consumers fit the updated budget. The loop
        // stops when a round increases nobody or no phase has positive current left.
        do
        {
            IList<ILoadManagementConsumer> toIncrease = ConsumersCanBeIncreased(consumersMayBeToIncrease, availCurrent);
            increased = DistributeCurrent(toIncrease, ref availCurrent);
        } while (increased && availCurrent.IsAnyPhasePositive());

        return availCurrent;
    }

    public void IncreaseCurrent(LmControlUnit value)
    {
        // Whatever is still available after this layer's increase is passed down to the next
        // layer.
        LmControlUnit increaseCurrent = Increase(value);

        NextLayer?.IncreaseCurrent(increaseCurrent);
    }
    public LmControlUnit DecreaseCurrent(LmControlUnit value, bool force = false)
    {

        LmControlUnit requestedCurrent = value - GetReservationCurrents();
        // With no next layer the call yields null and the next layer's share counts as zero. When
        // this layer holds eco reservation current, the next layer is asked to decrease with
        // force.
        LmControlUnit fromNextLayer = NextLayer?.DecreaseCurrent(requestedCurrent, CheckIfIHaveEcoReservationCurrent() | force)
                                     ?? LmControlUnit.LmControlUnitZero;


        // The next layer's share is added both to the value given to this layer's Decrease and to
        // the result, so the caller receives both layers' amounts combined.
        value += fromNextLayer;

        return Decrease(value, force) + fromNextLayer ;


    }

    protected bool HasImbalance(ThreePhaseCurrent current)
    {
        if (MaxImbalance == null)
        {
            return false;
        }

        return current.GetImbalance() > MaxImbalance;
    }

    protected bool HasImbalance(LmControlUnit control)
    {
        return HasImbalance(control.CurrentForPowerLayers);
    }

    protected bool IncreaseWouldIncreaseImbalance(ILoadManagementConsumer c, LmControlUnit availCurrent)
    {
        // The step counts on the car's phases only when the consumer has a measured current;
        // otherwise it is applied to a single phase.
        ThreePhaseCurrent increaseStep = ThreePhaseHelper.CreateForActivePhases(c.HasMeasuredCurrent ? c.NumberOfPhasesCar : NumberOfPhases.P1, c.PhaseRotation,
            GetIncreaseStep(c));
        // A step is refused only if the remaining current would be over the limit and more
        // unbalanced than before. For example, with a limit of 6 A and a current imbalance of 8 A,
        // a result of 10 A is refused, but a result of 7 A is allowed.
        if (HasImbalance(availCurrent.CurrentForPowerLayers - increaseStep))
        {
           CurrentValue oldImbalance = availCurrent.CurrentForPowerLayers.GetImbalance();
           return (availCurrent.CurrentForPowerLayers - increaseStep).GetImbalance() > oldImbalance;
        }

        return false;
    }


    public LmControlUnit DecreaseImbalance(LmControlUnit value)
    {
        LmControlUnit current = LmControlUnit.LmControlUnitZero;
        if (NextLayer != null)
        {
            current = NextLayer.DecreaseImbalance(value);
        }

        // This layer only handles the part of the value that the next layer did not return.
        LmControlUnit own = value - current;



        LmControlUnit reducedCurrent = ReduceImbalance(own);

        return current + reducedCurrent;
    }
    public virtual void Trigger()
    {

        // Subclasses that override this should call the base method so the trigger still reaches
        // the rest of the chain.
        NextLayer?.Trigger();
    }

    public void AddConsumer(ILoadManagementConsumer consumer)
    {
        ElectricalConsumers.Add(consumer);
    }

    public void RemoveConsumer(ILoadManagementConsumer consumer)
    {
        ElectricalConsumers.Remove(consumer);
    }

    public void AddConsumers(List<ILoadManagementConsumer> consumerList)
    {
        ElectricalConsumers.UnionWith(consumerList);
    }

    public void RemoveConsumers(List<ILoadManagementConsumer> consumerList)
    {
        ElectricalConsumers.ExceptWith(consumerList);
    }

    public override string ToString()
    {
        return $@"{_theLayerType:G}";
    }
}
