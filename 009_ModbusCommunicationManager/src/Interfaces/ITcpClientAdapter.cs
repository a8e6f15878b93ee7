/*
 * Stream resource for Modbus over TCP that connects from ModbusIpSettings and exposes NoDelay and
 * send and receive buffer sizes.
 */
using ModbusCommunicationManager.Settings;

using NModbus.IO;

namespace ModbusCommunicationManager.Interfaces;

public interface ITcpClientAdapter : IStreamResource, IDisposable
{
    void Connect(ModbusIpSettings modbusIpSettings);

    bool NoDelay { get; set; }

    int SendBufferSize { get; set; }

    int ReceiveBufferSize { get; set; }
}
