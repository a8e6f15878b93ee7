/*
 * Builds a PV load manager from a configuration and a list of consumers.
 */
namespace LoadManagementPv.Interfaces;

using System.Collections.Generic;

using LoadManagementPv.Structs;

public interface ILoadManagerFactory
{
    ILoadManagerPv Create(LmConfig config, IList<IElectricalConsumer> consumers);
}
