/*
 * Builds charge points from the ETS configuration and keeps them in a uint-keyed map whose entries
 * may be null. It also resolves a co number to its charge point, a uint and the matching
 * CoChargePoint, and is disposable.
 */
namespace FentaTo
{
    using System.Collections.Generic;
    using DataTypes.Enums;
    using ETSConfiguration;
    using HardwareComponents.Interfaces.ChargePoints;
    using ErrorHandler.Interfaces;
    using System;

    public interface IChargePointManager : IDisposable
    {
        Dictionary<uint, ChargePointEntry?> ChargePointEntryCollection { get; }

        void CreateChargePoints(EtsConfiguration etsConfiguration, ErrorHandlerDelegateProviderGetter getErrorHandlerDelegateProvider,
                                            ExternalElectricMeterDelegateProviderGetter getExternalElectricMeterDelegateProvider);

        Tuple<IGridInterruptableChargePoint, uint, CoChargePoint> GetChargePointForCo(uint co);
    }
}
