/*
 * A layer adds consumer membership, one at a time or by list, to the current control operations of
 * ILmLayerControl.
 */
namespace LoadManagementPv.Interfaces;

using System.Collections.Generic;

public interface ILmLayer : ILmLayerControl
{
    void AddConsumer(ILoadManagementConsumer consumer);

    void RemoveConsumer(ILoadManagementConsumer consumer);

    void AddConsumers(List<ILoadManagementConsumer> consumerList);

    void RemoveConsumers(List<ILoadManagementConsumer> consumerList);
}
