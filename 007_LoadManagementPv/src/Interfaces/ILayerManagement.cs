/*
 * Holds the consumer list and the chain of layers headed by FirstLayer, which ReorganizeLayers
 * rebuilds.
 */
namespace LoadManagementPv.Interfaces;

using System.Collections.Generic;

public interface ILayerManagement
{
    IList<ILoadManagementConsumer> ElectricalConsumers { set; }

    ILmLayer FirstLayer { get; }

    void ReorganizeLayers(ref IReadOnlyStateBuffer stateBuffer);
}
