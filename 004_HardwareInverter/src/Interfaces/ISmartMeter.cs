using System;
using HardwareComponentsShared.Events;

namespace HardwareInverter.Interfaces;

/// <summary>
///     Defines a SmartMeter to track inverter values.
/// </summary>
public interface ISmartMeter : IDisposable
{
    /// <summary>
    ///     Indicates the current AC phase A current in A.
    /// </summary>
    event EventHandler<CurrentEventArgs>? MeterCurrentL1Changed;

    /// <summary>
    ///     Indicates the current AC phase B current in A.
    /// </summary>
    event EventHandler<CurrentEventArgs>? MeterCurrentL2Changed;

    /// <summary>
    ///     Indicates the current AC phase C current in A.
    /// </summary>
    event EventHandler<CurrentEventArgs>? MeterCurrentL3Changed;

    /// <summary>
    ///     Indicates the current AC phase A power in W.
    /// </summary>
    event EventHandler<PowerEventArgs>? MeterPowerL1Changed;

    /// <summary>
    ///     Indicates the current AC phase B power in W.
    /// </summary>
    event EventHandler<PowerEventArgs>? MeterPowerL2Changed;

    /// <summary>
    ///     Indicates the current AC phase C power in W.
    /// </summary>
    event EventHandler<PowerEventArgs>? MeterPowerL3Changed;
}
