using System;
using HardwareComponentsShared.Events;

namespace HardwareInverter.Interfaces;

/// <summary>
///     Defines a solar inverter to track all generic inverter values.
/// </summary>
public interface ISolarInverter : IGenericInverter, IDisposable
{
    /// <summary>
    ///     Indicates the current solar AC power in W.
    /// </summary>
    event EventHandler<PowerEventArgs>? SolarAcPowerChanged;

    /// <summary>
    ///     Indicates the current solar AC energy in Ws.
    /// </summary>
    event EventHandler<EnergyEventArgs>? SolarAcEnergyChanged;
}
