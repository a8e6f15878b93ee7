/*
 * Declares factories that return an ISecureModbusMaster for an IP endpoint, or for RTU or ASCII
 * over serial settings.
 */
using ModbusCommunicationManager.Settings;

namespace ModbusCommunicationManager.Interfaces;

public interface IModbusCommunicationManager : IDisposable
{
    ISecureModbusMaster CreateModbusIP(ModbusIpSettings modbusIpSettings);

    ISecureModbusMaster GetModbusRtu(ModbusSerialSettings serialSettings);

    ISecureModbusMaster GetModbusAscii(ModbusSerialSettings serialSettings);
}
