/*
 * Serial Modbus framing choice: ASCII or RTU.
 */
namespace ModbusCommunicationManager;

public enum ModbusType
{
    ASCII,
    RTU
}
