using System;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using HardwareInverter.Events;
using ModbusCommunicationManager.Interfaces;

namespace HardwareInverter.Interfaces;

/// <summary>
///     Defines a inverter with generic properties.
/// </summary>
public interface IGenericInverter : IDisposable
{
    /// <summary>
    /// Name used to identify this device, for example in logs.
    /// </summary>
    string FullName { get; }

    /// <summary>
    /// Modbus unit address the inverter answers on.
    /// </summary>
    ModbusIndividualAddress ClientId { get; }

    bool Connected { get; }

    /// <summary>
    /// Must be called with a communication manager before StartConnecting, so reads have a channel
    /// to use.
    /// </summary>
    void InitModbusConnection(
        IModbusCommunicationManager commManager);

    /// <summary>
    /// StartConnecting and StopConnecting drive the connection cycle; ConnectedChanged reports each
    /// transition.
    /// </summary>
    void StartConnecting();

    void StopConnecting();

    /// <summary>
    ///     Indicates a status changes of the inverter.
    /// </summary>
    event EventHandler<InverterStatusEventArgs> StatusChanged;

    /// <summary>
    ///     Indicates that the firmware version of the inverter has changed.
    /// </summary>
    event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;

    /// <summary>
    ///     Indicates that the serial number of the inverter has changed.
    /// </summary>
    event EventHandler<SerialNumberEventArgs> SerialNumberChanged;

    /// <summary>
    ///     Indicates the inverter connection status.
    /// </summary>
    event EventHandler<ConnectedEventArgs> ConnectedChanged;

    /// <summary>
    ///     Indicates an inverter error, this is fired when the inverter has/returns an error info.
    /// </summary>
    event EventHandler<InverterErrorEventArgs> InverterErrorChanged;
}
