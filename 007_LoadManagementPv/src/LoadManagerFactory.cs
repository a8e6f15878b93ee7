/*
 * Builds a load manager whose consumers are each wrapped in a LoadManagementConsumer, all sharing
 * one PhaseSwitchLock.
 */
using System.Collections.Generic;
using System.Linq;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;

namespace LoadManagementPv
{
    public class LoadManagerFactory : ILoadManagerFactory
    {
        /// <inheritdoc cref="ILoadManagerFactory.Create"/>
        public ILoadManagerPv Create(LmConfig config, IList<IElectricalConsumer> consumers)
        {
            var phaseSwitchLock = new PhaseSwitchLock();
            var electricalConsumers = consumers.Select(e => new LoadManagementConsumer(e, phaseSwitchLock)).Cast<ILoadManagementConsumer>().ToList();
            // The lock gets the wrapped list back, so it sees every consumer that shares it.
            phaseSwitchLock.Consumers = electricalConsumers;
            return new LoadManagerPv(config) {ElectricalConsumers = electricalConsumers};
        }
    }
}
