/*
 * Creates solar and battery inverters from the ETS configuration and keeps each kind in its own
 * uint-keyed map with nullable entries. It also maps a co number to the inverter, a uint and its
 * Co enum value, and is disposable.
 */
using System;
using System.Collections.Generic;
using FentaTo.DataTypes.Enums;
using FentaTo.ETSConfiguration;
using ErrorHandler.Interfaces;
using HardwareInverter.Interfaces;

namespace FentaTo
{
    public interface IInverterManager : IDisposable
    {
        Dictionary<uint, SolarInverterEntry?> SolarInverterEntryCollection { get; }

        Dictionary<uint, BatteryInverterEntry?> BatteryInverterEntryCollection { get; }

        void CreateInverters(EtsConfiguration etsConfiguration, InverterErrorHandlerDelegateProviderGetter getErrorHandlerDelegateProvider);

        Tuple<ISolarInverter, uint, CoSolarInverter> GetSolarInverterForCo(uint co);

        Tuple<IBatteryInverter, uint, CoBatteryInverter> GetBatteryInverterForCo(uint co);
    }
}
