/*
 * Assigns load-management consumers to a fixed chain of twelve layers according to readiness,
 * charging mode (eco or power), boost state and priority state. The constructor builds the chain
 * through factory delegates, with each layer wrapping the one built before it, and records which
 * slots each layer holds. Each ReorganizeLayers call walks the consumers, adjusts timers, phase
 * count and setpoint, and queues add and remove requests per slot. PlaceConsumersInLayers then
 * turns those requests into RemoveConsumers and AddConsumers calls on the affected layers. The
 * previous boost set, prio set and charging mode are kept between calls so that transitions can be
 * detected, and nothing happens until ElectricalConsumers is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HardwareComponents.ChargePoints;
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using LoadManagementPv.LayerManagement.Layer;
using LoadManagementPv.Structs;
using Math = System.Math;
using UnitValues;

namespace LoadManagementPv.LayerManagement;

public sealed class LayerManagement : ILayerManagement
{
    private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(LayerManagement).FullName!);
    
    /// <summary>
    /// Pending layer changes per slot. PrepareAddConsumer and PrepareRemoveConsumer fill them
    /// during ReorganizeLayers, and PlaceConsumersInLayers empties them by clearing the lists while
    /// keeping the entries.
    /// </summary>
    private readonly Dictionary<SlotNumber, LayerManagement.ConsumerData> _consumerDataDictionary = new();
    private bool _disposed;
    /// <summary>
    /// One entry per layer type registered by CreateLayer, holding the layer instance and the slots
    /// currently placed in it. This membership list is what makes repeated add or remove requests
    /// take effect only once.
    /// </summary>
    private readonly Dictionary<LayerType, LayerManagement.LayerData> _layerDataDictionary = new();
    /// <summary>
    /// Readiness seen for each slot at the previous ReorganizeLayers call. A slot missing here
    /// counts as changed, so a consumer's first pass always runs the ready or not-ready transition
    /// branch.
    /// </summary>
    private readonly Dictionary<SlotNumber, bool> _consumerReadyState = new();
    /// <summary>
    /// Copies of the boost and prio slot lists from the previous call. They are null until the
    /// first call, or when the buffer held null, and are used to detect a slot entering boost or
    /// prio.
    /// </summary>
    private IList<SlotNumber>? _lastConsumerBoostState;
    private IList<SlotNumber>? _lastConsumerPrioState;
    /// <summary>
    /// Charging mode of the previous call. It starts as Power, so a first call in Power mode does
    /// not count as a switch to power.
    /// </summary>
    private ChargingMode _lastChargingMode = ChargingMode.Power;

    /// <summary>
    ///	List of electrical consumers, used by this Load Management
    /// </summary>
    public IList<ILoadManagementConsumer>? ElectricalConsumers
    {
        private get;
        set;
    }

    /// <summary>
    /// Outermost layer of the chain, which is the last one built. It holds null if that last
    /// CreateLayer call returned null.
    /// </summary>
    public ILmLayer FirstLayer { get; private set; }
    
    /// <summary>
    /// Every layer gets config.MaxLoadImbalance, and the eco minimum layers also receive the
    /// measurements source. The factories are only invoked inside the other constructor.
    /// </summary>
    public LayerManagement(LmConfig config, ILayerMeasurements loadManagementMeasurements) : this(
        (layerType, next) =>  new EcoLayer(layerType, next, config.MaxLoadImbalance),
        (layerType, next) => new EcoLayerMin(layerType, next, config.MaxLoadImbalance, loadManagementMeasurements),
        (layerType, next) =>  new PowerLayer(layerType, next, config.MaxLoadImbalance),
        (layerType, next) =>  new PowerLayerMin(layerType, next, config.MaxLoadImbalance))
    {
    }
   
    /// <summary>
    /// The finalizer path only marks the instance disposed.
    /// </summary>
    ~LayerManagement()
    {
        Dispose(false);
    }

    /// <param name="createEcoLayer">Method to create instance of type EcoLayer</param>
    /// <param name="createEcoLayerMin">Method to create instance of type EcoLayerMin</param>
    /// <param name="createPowerLayer">Method to create instance of type PowerLayer</param>
    /// <param name="createPowerLayerMin">Method to create instance of type PowerLayerMin</param>
    public LayerManagement(CreateLayerInstance<EcoLayer> createEcoLayer, CreateLayerInstance<EcoLayerMin> createEcoLayerMin, CreateLayerInstance<PowerLayer> createPowerLayer, CreateLayerInstance<PowerLayerMin> createPowerLayerMin)
    {

        // Builds the chain from the inside out: each call passes the previously built layer as the
        // child. EcoNormal ends up innermost and BoostPrioMin, built last, becomes FirstLayer, so
        // the order of these calls fixes the order of the chain.
        ILmLayer? firstLayer = CreateLayer(createEcoLayer, null, LayerType.EcoNormal);
        firstLayer = CreateLayer(createEcoLayer, firstLayer, LayerType.EcoPrio);
        firstLayer = CreateLayer(createEcoLayerMin, firstLayer, LayerType.EcoNormalMin);
        firstLayer = CreateLayer(createEcoLayerMin, firstLayer, LayerType.EcoPrioMin);
        firstLayer = CreateLayer(createPowerLayer, firstLayer, LayerType.PowerNormal);
        firstLayer = CreateLayer(createPowerLayer, firstLayer, LayerType.PowerPrio);
        firstLayer = CreateLayer(createPowerLayerMin, firstLayer, LayerType.PowerNormalMin);
        firstLayer = CreateLayer(createPowerLayerMin, firstLayer, LayerType.PowerPrioMin);
        firstLayer = CreateLayer(createPowerLayer, firstLayer, LayerType.BoostNormal);
        firstLayer = CreateLayer(createPowerLayer, firstLayer, LayerType.BoostPrio);
        firstLayer = CreateLayer(createPowerLayerMin, firstLayer, LayerType.BoostNormalMin);
        firstLayer = CreateLayer(createPowerLayerMin, firstLayer, LayerType.BoostPrioMin);

        FirstLayer = firstLayer;
    }

    /// <summary>
    /// Runs one factory and registers the result under its layer type with an empty slot list. A
    /// null result is logged but still registered. An exception is logged, nothing is registered
    /// and null is returned, so the next layer is built with a null child.
    /// </summary>
    private ILmLayer? CreateLayer(CreateLayerInstance<ILmLayer> createInstance, ILmLayer? childLayer,
          LayerType layerType)
    {
        try
        {
            ILmLayer? newLayer = createInstance(layerType, childLayer);
            if(newLayer == null)
            {
                Logger.Error($"Create instance failed with type: {layerType:G}");
            }
            _layerDataDictionary.Add(layerType, new LayerData{ Layer = newLayer, Consumers = new List<SlotNumber>()});
            return newLayer;
        }
        catch (Exception e)
        {
            Logger.Error("Create instance failed with exception: ", e);
        }
        return null;
    }

    
    /// <summary>
    /// Entry point for each cycle. For each consumer it handles readiness transitions, then either
    /// parks a not-ready consumer at minimum current or queues its move into the boost, eco or
    /// power layers matching its state. Queued moves are applied afterwards in one batch, and only
    /// then is the current state stored as the previous state. The ref parameter is only read here.
    /// </summary>
    public void ReorganizeLayers(ref IReadOnlyStateBuffer stateBuffer)
    {
        // Returns before the previous-state snapshot is updated, so later transitions are measured
        // against the last call that did run.
        if (ElectricalConsumers == null)
        {
            Logger.Debug("No consumer are defined, so ReorganizeLayers is ignored.");
            return;
        }

        foreach (var consumer in ElectricalConsumers)
        {

            // Serve un-ready consumer:
            if (!_consumerReadyState.TryGetValue(consumer.Slot, out var readyState) || readyState != consumer.IsReady)
            {
                // Reached when readiness changed or the slot is new. Going not ready queues
                // removal from all twelve layers, while becoming ready only touches the timers;
                // placement then follows below in the same pass.
                if (!consumer.IsReady)
                {
                    HandleNonReadyConsumer(consumer);
                }
                else
                {
                    consumer.SkipStartTimer();
                    consumer.ResetStopTimer();
                }
            }
            _consumerReadyState[consumer.Slot] = consumer.IsReady;
            // A null slot list in the buffer counts as no slot in that state, the same as an empty
            // list.
            var boostState = stateBuffer.ConsumersWithBoostState?.Contains(consumer.Slot) is true;
            var prioState = stateBuffer.ConsumersWithPrioState?.Contains(consumer.Slot) is true;
            var lastBoostState = _lastConsumerBoostState?.Contains(consumer.Slot) is true;
            var lastPrioState = _lastConsumerPrioState?.Contains(consumer.Slot) is true;
            // Not-ready consumers are never queued into a layer here; they only get a phase count
            // and the minimum setpoint.
            if (!consumer.IsReady)
            {
                // The phase count follows the requested mode even while the consumer is not ready:
                // single phase only for Eco without boost, and three phases for Power or any
                // boost.
                if (consumer.PhaseSwitchingPossible)
                {
                    if (stateBuffer.ActiveChargingMode == ChargingMode.Eco && !boostState)
                    {
                        // Switch to one phase in eco mode, if no boost state is requested
                        consumer.SetNumberOfPhasesConsumer(SelectablePhases.SinglePhase);
                    }
                    else
                    {
                        // Switch back to three phase if in power mode or if boost state is requested
                        consumer.SetNumberOfPhasesConsumer(SelectablePhases.ThreePhase);
                    }   
                }

                // Set current to min
                var setPointCurrent = consumer.SetpointCurrent;
                // The 100 mA tolerance leaves a setpoint that is already near the minimum alone.
                // With Min at 6000 mA, a setpoint of 6080 mA is kept and 6150 mA is reset to 6000
                // mA; a null setpoint is always set.
                if (setPointCurrent == null || Math.Abs(setPointCurrent.AsMilliAmpere - consumer.CurrentLimits.Min.AsMilliAmpere) > 100)
                {
                    consumer.SetpointCurrent = consumer.CurrentLimits.Min;
                }
            }
            else
            {
                // These are three independent triggers for SkipStartTimer, and more than one can
                // fire in one pass, for example entering boost while switching to Power.
                if (!lastBoostState && boostState)
                {
                    // Led from no boost state to boost state, so allow it to switch phases.
                    consumer.SkipStartTimer();
                }
                if (_lastChargingMode != stateBuffer.ActiveChargingMode && stateBuffer.ActiveChargingMode == ChargingMode.Power)
                {
                    // Switch from eco to power
                    consumer.SkipStartTimer();
                }
                // Entering prio only triggers when boost state and mode are both unchanged. For
                // example, going from Power to Eco while entering prio skips no timer.
                if (lastBoostState == boostState && _lastChargingMode == stateBuffer.ActiveChargingMode && !lastPrioState && prioState)
                {
                    // Led from normal mode to prio mode, so allow it to switch phases.
                    consumer.SkipStartTimer();
                }
                   
                // Handle the layer type
                if (boostState)
                {
                    // Boost overrides the charging mode: a boosted consumer goes to the boost
                    // layers even in Eco.
                    HandleBoostLayer(consumer, prioState);
                }
                else if(stateBuffer.ActiveChargingMode == ChargingMode.Eco)
                {
                    HandleEcoLayer(consumer, prioState);
                }
                else
                {
                    HandlePowerLayer(consumer, prioState);
                }
            }
        }
            
        // Applies all queued moves at once, after every consumer has been visited.
        PlaceConsumersInLayers();
        // ToList stores new lists, so the previous state does not share list instances with the
        // buffer.
        _lastConsumerBoostState = stateBuffer.ConsumersWithBoostState?.ToList();
        _lastConsumerPrioState = stateBuffer.ConsumersWithPrioState?.ToList();
        _lastChargingMode = stateBuffer.ActiveChargingMode;
    }

    /// <summary>
    /// Queues removal from all twelve layers. Requests for layers the slot is not in are ignored
    /// when applied.
    /// </summary>
    private void HandleNonReadyConsumer(ILoadManagementConsumer consumer)
    {
        PrepareRemoveConsumerFromBoostLayers(consumer);
        PrepareRemoveConsumerFromPowerLayers(consumer);
        PrepareRemoveConsumerFromEcoLayers(consumer);
        consumer.Interruption = InterruptionState.NotInterrupted;
        consumer.SetpointCurrent = consumer.CurrentLimits.Min; // Reset boost current
    }

    /// <summary>
    /// Queues the slot out of every power and eco layer and out of the boost pair it does not
    /// belong to. It then queues the slot into the boost pair, full and Min, that matches its prio
    /// flag.
    /// </summary>
    private void HandleBoostLayer(ILoadManagementConsumer consumer, bool withPrio)
    {
        PrepareRemoveConsumerFromPowerLayers(consumer);
        PrepareRemoveConsumerFromEcoLayers(consumer);
        if (withPrio)
        {
            PrepareRemoveConsumer(LayerType.BoostNormal, consumer);
            PrepareRemoveConsumer(LayerType.BoostNormalMin, consumer);
            PrepareAddConsumer(LayerType.BoostPrio, consumer);
            PrepareAddConsumer(LayerType.BoostPrioMin, consumer);
        }
        else
        {
            PrepareRemoveConsumer(LayerType.BoostPrio, consumer);
            PrepareRemoveConsumer(LayerType.BoostPrioMin, consumer); 
            PrepareAddConsumer(LayerType.BoostNormal, consumer);
            PrepareAddConsumer(LayerType.BoostNormalMin, consumer);
        }
    }

    /// <summary>
    /// Same pattern for the eco family. For example, a slot in EcoNormal that gains prio is removed
    /// from EcoNormal and EcoNormalMin and added to EcoPrio and EcoPrioMin.
    /// </summary>
    private void HandleEcoLayer(ILoadManagementConsumer consumer, bool withPrio)
    {
        PrepareRemoveConsumerFromBoostLayers(consumer);
        PrepareRemoveConsumerFromPowerLayers(consumer);
        if (withPrio)
        {
            PrepareRemoveConsumer(LayerType.EcoNormal, consumer);
            PrepareRemoveConsumer(LayerType.EcoNormalMin, consumer);
            PrepareAddConsumer(LayerType.EcoPrio, consumer);
            PrepareAddConsumer(LayerType.EcoPrioMin, consumer);
        }
        else
        {
            PrepareRemoveConsumer(LayerType.EcoPrio, consumer);
            PrepareRemoveConsumer(LayerType.EcoPrioMin, consumer); 
            PrepareAddConsumer(LayerType.EcoNormal, consumer);
            PrepareAddConsumer(LayerType.EcoNormalMin, consumer);
        }
    }

    private void HandlePowerLayer(ILoadManagementConsumer consumer, bool withPrio)
    {
        PrepareRemoveConsumerFromBoostLayers(consumer);
        PrepareRemoveConsumerFromEcoLayers(consumer);
        if (withPrio)
        {
            PrepareRemoveConsumer(LayerType.PowerNormal, consumer);
            PrepareRemoveConsumer(LayerType.PowerNormalMin, consumer);
            PrepareAddConsumer(LayerType.PowerPrio, consumer);
            PrepareAddConsumer(LayerType.PowerPrioMin, consumer);
        }
        else
        {
            PrepareRemoveConsumer(LayerType.PowerPrio, consumer);
            PrepareRemoveConsumer(LayerType.PowerPrioMin, consumer); 
            PrepareAddConsumer(LayerType.PowerNormal, consumer);
            PrepareAddConsumer(LayerType.PowerNormalMin, consumer);
        }
    }

    /// <summary>
    /// Each of these three helpers queues removal from one family's four layers: prio and normal,
    /// each in full and Min form.
    /// </summary>
    private void PrepareRemoveConsumerFromBoostLayers(ILoadManagementConsumer consumer)
    {
        PrepareRemoveConsumer(LayerType.BoostPrioMin, consumer);
        PrepareRemoveConsumer(LayerType.BoostPrio, consumer);
        PrepareRemoveConsumer(LayerType.BoostNormalMin, consumer);
        PrepareRemoveConsumer(LayerType.BoostNormal, consumer);
    }
    private void PrepareRemoveConsumerFromPowerLayers(ILoadManagementConsumer consumer)
    {
        PrepareRemoveConsumer(LayerType.PowerPrioMin, consumer);
        PrepareRemoveConsumer(LayerType.PowerPrio, consumer);
        PrepareRemoveConsumer(LayerType.PowerNormalMin, consumer);
        PrepareRemoveConsumer(LayerType.PowerNormal, consumer);
    }
    private void PrepareRemoveConsumerFromEcoLayers(ILoadManagementConsumer consumer)
    {
        PrepareRemoveConsumer(LayerType.EcoPrioMin, consumer);
        PrepareRemoveConsumer(LayerType.EcoPrio, consumer);
        PrepareRemoveConsumer(LayerType.EcoNormalMin, consumer);
        PrepareRemoveConsumer(LayerType.EcoNormal, consumer);
    }

    /// <summary>
    /// Appends the layer type to the slot's pending additions, creating the entry or list when it
    /// is missing. Duplicates are accepted here and filtered out when applied.
    /// </summary>
    private void PrepareAddConsumer(LayerType layerTypeKey, ILoadManagementConsumer consumer)
    {
        if (!_consumerDataDictionary.ContainsKey(consumer.Slot))
        {
            _consumerDataDictionary.Add(consumer.Slot, new LayerManagement.ConsumerData
            {
                AddToLayers = new List<LayerType> { layerTypeKey },
            });
        }
        else
        {
            var layerData = _consumerDataDictionary[consumer.Slot];
            if (layerData.AddToLayers != null)
            {
                layerData.AddToLayers.Add(layerTypeKey);
            }
            else
            {
                layerData.AddToLayers = new List<LayerType> { layerTypeKey };
            }

            // ConsumerData is a struct, so the modified copy must be written back, or a newly
            // created list would be lost.
            _consumerDataDictionary[consumer.Slot] = layerData;
        }
    }

    /// <summary>
    /// Mirror of PrepareAddConsumer for pending removals.
    /// </summary>
    private void PrepareRemoveConsumer(LayerType layerTypeKey, ILoadManagementConsumer consumer)
    {
        if (!_consumerDataDictionary.ContainsKey(consumer.Slot))
        {
            _consumerDataDictionary.Add(consumer.Slot, new LayerManagement.ConsumerData
            {
                RemoveFromLayers = new List<LayerType> { layerTypeKey },
            });
        }
        else
        {
            var layerData = _consumerDataDictionary[consumer.Slot];
            if (layerData.RemoveFromLayers != null)
            {
                layerData.RemoveFromLayers.Add(layerTypeKey);
            }
            else
            {
                layerData.RemoveFromLayers = new List<LayerType> { layerTypeKey };
            }
            _consumerDataDictionary[consumer.Slot] = layerData;
        }
    }

    /// <summary>
    /// Turns the pending requests into calls on the layers. For each slot, removals are applied
    /// before additions and checked against the stored membership, so only real changes are passed
    /// on. Example: a slot in EcoNormal and EcoNormalMin switching to Power without prio yields
    /// RemoveConsumers on those two eco layers and AddConsumers on PowerNormal and PowerNormalMin.
    /// </summary>
    private void PlaceConsumersInLayers()
    {
        Dictionary<ILmLayer, List<ILoadManagementConsumer>> consumersToAdd = new();
        Dictionary<ILmLayer, List<ILoadManagementConsumer>> consumersToRemove = new();
        foreach (var keyValuePair in _consumerDataDictionary)
        {
            var consumerSlot = keyValuePair.Key;
            var consumerData = keyValuePair.Value;
            if (consumerData.RemoveFromLayers != null)
            {
                foreach (var layerTypeKey in consumerData.RemoveFromLayers)
                {
                    if (_layerDataDictionary.TryGetValue(layerTypeKey, out var layerData))
                    {
                        if (layerData.Consumers.Contains(consumerSlot))
                        {
                            AddConsumerToLayerAction(consumersToRemove, layerData.Layer, consumerSlot);
                            // layerData is a struct copy, but Consumers is a shared list
                            // reference, so this updates the stored membership.
                            layerData.Consumers.Remove(consumerSlot);
                        }
                    }
                }
                // The list is shared with the stored struct, so clearing it really empties the
                // pending requests while keeping the list for reuse.
                consumerData.RemoveFromLayers.Clear();
            }

            if (consumerData.AddToLayers != null)
            {
                foreach (var layerTypeKey in consumerData.AddToLayers)
                {
                    if (_layerDataDictionary.TryGetValue(layerTypeKey, out var layerData))
                    {
                        // Because the membership is updated right away, a duplicate request for
                        // the same layer is skipped.
                        if (!layerData.Consumers.Contains(consumerSlot))
                        {
                            AddConsumerToLayerAction(consumersToAdd, layerData.Layer, consumerSlot);
                            layerData.Consumers.Add(consumerSlot);
                        }
                    }
                }
                consumerData.AddToLayers.Clear();
            }
        }

        // All removals are issued before any addition, across all layers.
        foreach (var consumersToRemovePerLayer in consumersToRemove)
        {
            if (consumersToRemovePerLayer.Value.Count > 0)
            {
                consumersToRemovePerLayer.Key.RemoveConsumers(consumersToRemovePerLayer.Value);
            }
        }
        
        foreach (var consumersToAddPerLayer in consumersToAdd)
        {
            if (consumersToAddPerLayer.Value.Count > 0)
            {
                consumersToAddPerLayer.Key.AddConsumers(consumersToAddPerLayer.Value);
            }
        }
        return;

        // Local method  
        void AddConsumerToLayerAction(Dictionary<ILmLayer, List<ILoadManagementConsumer>> dictionary, ILmLayer layer, SlotNumber consumerSlot)
        {
            // Skips layers registered as null, although their membership is still tracked in
            // layerData.Consumers.
            if (layer == null)
            {
                return;
            }
            if (dictionary.ContainsKey(layer))
            {
                if (dictionary[layer] != null)
                {
                    dictionary[layer].Add(GetElectricalConsumer(consumerSlot));
                }
                else
                {
                    dictionary[layer] = new List<ILoadManagementConsumer>() {GetElectricalConsumer(consumerSlot)};
                }
            }
            else
            {
                dictionary.Add(layer, new List<ILoadManagementConsumer>(){GetElectricalConsumer(consumerSlot)});
            }
            
        }
    }

    /// <summary>
    /// Looks a slot up in ElectricalConsumers and returns null if no consumer has that slot.
    /// </summary>
    private ILoadManagementConsumer GetElectricalConsumer(SlotNumber slot)
    {
        return ElectricalConsumers.FirstOrDefault(consumer => consumer.Slot.Equals(slot));
    }

    /// <summary>
    /// Only sets the flag; the disposing argument is not used.
    /// </summary>
    private void Dispose(bool disposing)
    {
        _disposed = true;
    }

    /// <summary>
    /// Repeated calls return early, and SuppressFinalize keeps the finalizer from running after an
    /// explicit dispose.
    /// </summary>
    public void Dispose() 
    {
        if (_disposed) return;
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Pending requests for one slot; either list stays null until it is first used.
    /// </summary>
    private struct ConsumerData
    {
        /// <summary>
        ///     Key is LayerType
        /// </summary>
        public List<LayerType>? RemoveFromLayers;

        /// <summary>
        ///     Key is LayerType
        /// </summary>
        public List<LayerType>? AddToLayers;
    }

    /// <summary>
    /// Registration of one layer; Layer is null if its factory returned null.
    /// </summary>
    private struct LayerData
    {
        public ILmLayer Layer;
        public List<SlotNumber> Consumers;
    }
}
