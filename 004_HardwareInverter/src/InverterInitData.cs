using System.Net;
using HardwareComponentsShared;
using HardwareComponentsShared.Helpers;
using Schedulers;
using Timers;
using UnitValues;

namespace HardwareInverter;

/// <summary>
/// Initialize common data for inverters
/// </summary>
public class InverterInitData
{
    /// <summary>
    /// Gets or sets the manufacturer.
    /// </summary>
    /// <value>
    /// The manufacturer.
    /// </value>
    public string Manufacturer { get; init; }

    /// <summary>
    /// Gets or sets the name of the inverter model.
    /// </summary>
    /// <value>
    /// The name of the inverter model.
    /// </value>
    public string InverterModelName { get; init; }

    /// <summary>
    /// Gets or sets the slot.
    /// </summary>
    /// <value>
    /// The slot.
    /// </value>
    public SlotNumber Slot { get; init; }

    /// <summary>
    /// Gets or sets the ip endpoint.
    /// </summary>
    /// <value>
    /// The ip endpoint.
    /// </value>
    public IPEndPoint? IpEndpoint { get; init; }

    /// <summary>
    /// Gets or sets the client identifier.
    /// </summary>
    /// <value>
    /// The client identifier.
    /// </value>
    public ModbusIndividualAddress? ClientId { get; init; }

    /// <summary>
    /// Gets or sets the scheduler.
    /// </summary>
    /// <value>
    /// The scheduler.
    /// </value>
    public IScheduler? Scheduler { get; init; }

    /// <summary>
    /// Gets or sets the modbus connector.
    /// </summary>
    /// <value>
    /// The modbus connector.
    /// </value>
    public ModbusConnector ModbusConnector { get; init; }

    /// <summary>
    /// Gets or sets the connecting timer.
    /// </summary>
    /// <value>
    /// The connecting timer.
    /// </value>
    public ITimer? ConnectingTimer { get; init; }
}
