using System;
using HardwareComponentsShared.Events;
using HardwareInverter.Events;

namespace HardwareInverter.Interfaces;

/// <summary>
///     Defines an inverter with battery to track inverter values.
/// </summary>
public interface IBatteryInverter : IGenericInverter, IDisposable
{
    /// <summary>
    ///     Indicates a battery status changes.
    /// </summary>
    event EventHandler<InverterStatusEventArgs> BatteryStatusChanged;

    /// <summary>
    ///     Indicates the state of charge of a battery.
    /// </summary>
    event EventHandler<PercentageEventArgs> StateOfChargeChanged;

    /// <summary>
    ///     Indicates the current battery AC power in W.
    /// </summary>
    event EventHandler<PowerEventArgs> BatteryAcPowerChanged;

    /// <summary>
    ///     Indicates the current battery AC energy in Ws.
    /// </summary>
    event EventHandler<EnergyEventArgs> BatteryAcEnergyChanged;
}
