/*
 * Failure categories for Modbus calls, as mapped from exceptions by ModbusErrorHelper.
 */
namespace ModbusCommunicationManager;

public enum ModbusError
{
    NoModbusAccess,
    Timeout,
    ModbusException,
    ValueOutOffRange
}
